/*
 * Schedules spoken radio clips on one background thread. Spotter and Chief messages are ranked,
 * aged and de-duplicated by a static policy, kept in a bounded priority queue, and handed one at a
 * time to a blocking audio backend. Enqueue and cancel methods run on caller threads and share the
 * queue, the active message and the status strings under one lock, while the worker dequeues,
 * skips expired or no-longer-relevant clips and plays the rest. A stop sets the active message's
 * Cancelled flag before asking the backend to stop, and the WAV backend checks that flag under its
 * own lock, so a stop that arrives just before playback begins still takes effect. A separate gate
 * decides from telemetry snapshots when automatic Chief cues may be spoken around a race start.
 */
namespace DalroLia.V2.Voice
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Media;
    using System.Text;
    using System.Threading;
    using DalroLia.V2.Contracts;

    /// <summary>
    /// Serializes Spotter and Chief playback. Spotter has an absolute safety priority, and an
    /// automatic interruption keeps the displaced segment in the pending queue for later resume.
    /// </summary>
    public sealed class VoiceAudioScheduler : IDisposable
    {
        /// <summary>
        /// Cap on queued messages: at this size EnqueueChief must evict a lower-priority entry or
        /// reject, and EnqueueSpotter trims its survivors to seven so the Spotter message plus
        /// survivors stays within it.
        /// </summary>
        private const int MaximumPending = 8;
        /// <summary>
        /// One lock covers the queue, _speaking, _lastStarted, _stopping and the status strings;
        /// the worker releases it while the backend plays, so callers can enqueue or stop during
        /// playback.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Queue<VoiceAudioMessage> _pending = new Queue<VoiceAudioMessage>();
        /// <summary>
        /// Auto-reset: a Set issued while the worker is busy stays signalled and makes its next
        /// WaitOne return at once, so a message queued mid-playback is not missed.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly IVoiceAudioBackend _backend;
        private readonly Thread _worker;
        private readonly Func<DateTime> _clock;
        private bool _stopping;
        /// <summary>
        /// True from the moment Work dequeues a message until its playback attempt ends;
        /// _lastStarted keeps pointing at that message afterwards, which is why every check pairs
        /// it with _speaking.
        /// </summary>
        private bool _speaking;
        private VoiceAudioMessage _lastStarted;
        private string _lastPlaybackError = string.Empty;
        /// <summary>
        /// Work writes EXPIRED, STARTED, FINISHED, INTERRUPTED, CANCELLED, NOT_CURRENT or FAILED
        /// here, always together with the cue id in _lastPlaybackCue.
        /// </summary>
        private string _lastPlaybackStatus = "IDLE";
        private string _lastPlaybackCue = string.Empty;

        public string LastPlaybackStatus { get { lock (_sync) return _lastPlaybackStatus; } }
        public string LastPlaybackCue { get { lock (_sync) return _lastPlaybackCue; } }
        public VoiceAudioScheduler(IVoiceAudioBackend backend)
            : this(backend, () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// The clock stamps QueuedUtc and measures expiry in Work, so a fixed clock makes age
        /// checks predictable.
        /// </summary>
        public VoiceAudioScheduler(IVoiceAudioBackend backend, Func<DateTime> clock)
        {
            if (backend == null) throw new ArgumentNullException("backend");
            if (clock == null) throw new ArgumentNullException("clock");
            _backend = backend;
            _clock = clock;
            // A background thread does not keep the process alive if Dispose is never called.
            _worker = new Thread(Work) { IsBackground = true, Name = "DalroLia Voice Playback" };
            _worker.Start();
        }

        public int QueueDepth { get { lock (_sync) return _pending.Count; } }
        public bool IsSpeaking { get { lock (_sync) return _speaking; } }
        public VoiceAudioMessage LastStarted { get { lock (_sync) return _lastStarted; } }
        public string LastPlaybackError { get { lock (_sync) return _lastPlaybackError; } }

        /// <summary>
        /// Returns false for an invalid message, after Dispose, for a cue id already active or
        /// pending, or when the queue is full and nothing lower can be evicted.
        /// </summary>
        public bool EnqueueChief(VoiceAudioMessage message)
        {
            if (!Valid(message)) return false;
            lock (_sync)
            {
                if (_stopping) return false;
                // Prepare overwrites the caller's priority, age and topic, so every check below
                // uses the policy's values.
                Prepare(message);
                // The duplicate test runs before topic cleanup, so a repeated cue id leaves
                // pending entries untouched.
                if (DuplicateOfActiveOrPending(message)) return false;
                RemoveSupersededTopic(message);

                // Priority yields nothing between 80 and 89, so for Chief cues this branch means
                // priority 90: the red, black and safety-car flags, penalties, detached or flat
                // tyres, severe damage and crash cues.
                if (message.RadioPriority >= VoiceRadioPolicy.CriticalPriority)
                {
                    // Requested answers survive the purge; an active Chief clip is cut only if
                    // strictly lower, and an active Spotter clip is never cut here.
                    RemovePendingBelow(message.RadioPriority);
                    if (_speaking && _lastStarted != null && string.Equals(_lastStarted.Role, "CHIEF", StringComparison.OrdinalIgnoreCase)
                        && VoiceRadioPolicy.Priority(_lastStarted) < message.RadioPriority)
                        StopActive();
                }
                else if (!message.IsRequestedAnswer && !VoiceQuietPolicy.IsOptional(message.CueId)
                    && _speaking && _lastStarted != null && VoiceRadioPolicy.Priority(_lastStarted) <= VoiceRadioPolicy.OptionalPriority)
                {
                    // Regular, non-optional Chief traffic pushes out optional coaching: pending
                    // optional cues are dropped and an active clip at priority 10 is stopped.
                    CancelPendingCoaching();
                    StopActive();
                }
                // With eight queued, lowest 30, an incoming 40 evicts the first 30 found; if every
                // non-answer entry is 40 or higher, the incoming 40 is rejected.
                if (_pending.Count >= MaximumPending && !RemoveLowestPriorityBelow(message.RadioPriority)) return false;
                // Stamped only after acceptance; Work measures the message's age from this time.
                message.QueuedUtc = _clock();
                EnqueueByPriority(message);
            }
            // Signalled after the lock is released so the worker can take the lock straight away.
            _wake.Set();
            return true;
        }

        /// <summary>
        /// Never rejects a valid message while running: no duplicate or capacity test applies to
        /// Spotter calls.
        /// </summary>
        public bool EnqueueSpotter(VoiceAudioMessage message)
        {
            if (!Valid(message)) return false;
            lock (_sync)
            {
                if (_stopping) return false;
                Prepare(message);
                message.QueuedUtc = _clock();

                // Only Chief entries at priority 70 or more survive; lower Chief cues and earlier
                // Spotter messages are dropped, so the newest Spotter call replaces older ones.
                List<VoiceAudioMessage> preserved = new List<VoiceAudioMessage>();
                foreach (VoiceAudioMessage pending in _pending)
                {
                    if (string.Equals(pending.Role, "CHIEF", StringComparison.OrdinalIgnoreCase) && VoiceRadioPolicy.Priority(pending) >= 70)
                        preserved.Add(pending);
                }

                VoiceAudioMessage interrupted = null;
                // A high-priority Chief clip cut by this call is re-queued as a fresh copy for
                // later resume, except crash cues and clips already cancelled; a copy is needed
                // because StopActive below marks the original Cancelled and Work would skip it.
                if (_speaking && _lastStarted != null
                    && string.Equals(_lastStarted.Role, "CHIEF", StringComparison.OrdinalIgnoreCase)
                    && VoiceRadioPolicy.Priority(_lastStarted) >= 70
                    && !(_lastStarted.CueId ?? string.Empty).StartsWith("chief_crash_", StringComparison.OrdinalIgnoreCase)
                    && !_lastStarted.Cancelled)
                {
                    interrupted = ReplayCopy(_lastStarted);
                }
                if (interrupted != null)
                {
                    int interruptedIndex = 0;
                    // Placed after entries of equal or higher priority: with preserved priorities
                    // [90, 70] and an interrupted 70, the copy lands at index 2.
                    while (interruptedIndex < preserved.Count && preserved[interruptedIndex].RadioPriority >= interrupted.RadioPriority)
                        interruptedIndex++;
                    preserved.Insert(interruptedIndex, interrupted);
                }
                // Drops the first lowest-priority entry until seven remain, leaving room for the
                // Spotter message at the head.
                while (preserved.Count >= MaximumPending)
                {
                    int lowest = 0;
                    for (int index = 1; index < preserved.Count; index++)
                        if (preserved[index].RadioPriority < preserved[lowest].RadioPriority) lowest = index;
                    preserved.RemoveAt(lowest);
                }

                // Rebuilding puts the Spotter message first, so it is the next one Work plays.
                _pending.Clear();
                _pending.Enqueue(message);
                foreach (VoiceAudioMessage pending in preserved) _pending.Enqueue(pending);
                // Stops whatever is playing, another Spotter clip included; StopActive does
                // nothing when idle.
                StopActive();
            }
            _wake.Set();
            return true;
        }

        /// <summary>
        /// Each cancel method rotates the queue once: it dequeues exactly the starting count and
        /// re-enqueues the keepers, which keeps their order. The active clip is stopped only if it
        /// is automatic and not already cancelled.
        /// </summary>
        public void CancelAutomaticTraffic()
        {
            lock (_sync)
            {
                int count = _pending.Count;
                for (int index = 0; index < count; index++)
                {
                    VoiceAudioMessage pending = _pending.Dequeue();
                    if (!pending.IsAutomaticTraffic) _pending.Enqueue(pending);
                }
                if (_speaking && _lastStarted != null && _lastStarted.IsAutomaticTraffic && !_lastStarted.Cancelled)
                    StopActive();
            }
        }

        /// <summary>
        /// Drops pending optional Chief coaching that was not requested; other roles, requested
        /// answers and non-optional cues stay, and the active clip keeps playing.
        /// </summary>
        public void CancelPendingCoaching()
        {
            lock (_sync)
            {
                int count = _pending.Count;
                for (int index = 0; index < count; index++)
                {
                    VoiceAudioMessage pending = _pending.Dequeue();
                    if (!string.Equals(pending.Role, "CHIEF", StringComparison.OrdinalIgnoreCase)
                        || pending.IsRequestedAnswer
                        || !VoiceQuietPolicy.IsOptional(pending.CueId))
                        _pending.Enqueue(pending);
                }
            }
        }

        /// <summary>
        /// Cancels every Chief cue, the manual "chief_test" cue included.
        /// </summary>
        public void CancelChief() { CancelChief(true); }

        /// <summary>
        /// Same as CancelChief but spares the "chief_test" cue, pending or playing.
        /// </summary>
        public void CancelAutomaticChief() { CancelChief(false); }

        /// <summary>
        /// With includeManualTest false, "chief_test" is kept in the queue and not stopped if
        /// active; all other Chief cues are removed and an active one is stopped.
        /// </summary>
        private void CancelChief(bool includeManualTest)
        {
            lock (_sync)
            {
                int count = _pending.Count;
                for (int index = 0; index < count; index++)
                {
                    VoiceAudioMessage pending = _pending.Dequeue();
                    if (!string.Equals(pending.Role, "CHIEF", StringComparison.OrdinalIgnoreCase) || (!includeManualTest && IsManualChiefTest(pending)))
                        _pending.Enqueue(pending);
                }
                if (_speaking && _lastStarted != null && string.Equals(_lastStarted.Role, "CHIEF", StringComparison.OrdinalIgnoreCase) && (includeManualTest || !IsManualChiefTest(_lastStarted))) StopActive();
            }
        }

        private static bool IsManualChiefTest(VoiceAudioMessage message)
        {
            return message != null && string.Equals(message.CueId, "chief_test", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes pending cues starting with "chief_box_" and stops one that is playing.
        /// </summary>
        public void CancelPitEntryAdvice()
        {
            lock (_sync)
            {
                int count = _pending.Count;
                for (int index = 0; index < count; index++)
                {
                    VoiceAudioMessage pending = _pending.Dequeue();
                    if (!IsPitEntryAdvice(pending)) _pending.Enqueue(pending);
                }
                if (_speaking && IsPitEntryAdvice(_lastStarted)) StopActive();
            }
        }

        /// <summary>
        /// Null-safe because _lastStarted may be null before the first playback.
        /// </summary>
        private static bool IsPitEntryAdvice(VoiceAudioMessage message)
        {
            return message != null && (message.CueId ?? string.Empty).StartsWith("chief_box_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Called with _sync held. Marking Cancelled first lets Work report INTERRUPTED or
        /// CANCELLED and lets the backend skip a clip it has not started; backend exceptions are
        /// swallowed so the caller's removals still complete.
        /// </summary>
        private void StopActive()
        {
            if (!_speaking || _lastStarted == null) return;
            _lastStarted.Cancelled = true;
            try { _backend.Stop(); } catch { }
        }

        /// <summary>
        /// Repeat calls return at once; after the first, enqueues return false. The worker is woken
        /// to see _stopping, given two seconds to exit, then interrupted before the event and
        /// backend are disposed.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_stopping) return;
                _stopping = true;
                _pending.Clear();
                StopActive();
            }
            _wake.Set();
            if (!_worker.Join(TimeSpan.FromSeconds(2)))
            {
                try { _worker.Interrupt(); } catch { }
            }
            _wake.Dispose();
            _backend.Dispose();
        }

        private void Work()
        {
            while (true)
            {
                VoiceAudioMessage message;
                lock (_sync)
                {
                    if (_stopping) return;
                    message = null;
                    while (_pending.Count > 0)
                    {
                        message = _pending.Dequeue();
                        // The limit has a one-second floor. A "chief_box_" cue (6 s) queued at
                        // time t and reached at t+7 s is skipped as EXPIRED and the loop tries the
                        // next entry.
                        if ((_clock() - message.QueuedUtc).TotalSeconds >= Math.Max(1, message.MaximumAgeSeconds))
                        {
                            _lastPlaybackCue = message.CueId;
                            _lastPlaybackStatus = "EXPIRED";
                            message = null;
                            continue;
                        }
                        // Set before the lock is released, so a caller enqueueing during playback
                        // sees this message as active and can stop it.
                        _speaking = true;
                        _lastStarted = message;
                        break;
                    }
                }
                if (message == null)
                {
                    // No timeout: only an enqueue or Dispose wakes the worker; cancels only remove
                    // entries and need no wake.
                    _wake.WaitOne();
                    continue;
                }
                try
                {
                    // Cancelled is tested before and after StillRelevant because that callback
                    // runs outside the lock and a stop can arrive while it runs.
                    if (!message.Cancelled && (message.StillRelevant == null || message.StillRelevant()) && !message.Cancelled)
                    {
                        lock (_sync)
                        {
                            _lastPlaybackCue = message.CueId;
                            _lastPlaybackStatus = "STARTED";
                        }
                        // Blocks for the clip's length, outside the lock, until it ends or Stop
                        // cuts it.
                        _backend.Play(message);
                        lock (_sync)
                        {
                            _lastPlaybackError = string.Empty;
                            _lastPlaybackCue = message.CueId;
                            // INTERRUPTED means StopActive marked the message while Play was
                            // running.
                            _lastPlaybackStatus = message.Cancelled ? "INTERRUPTED" : "FINISHED";
                        }
                    }
                    else lock (_sync) { _lastPlaybackCue = message.CueId; _lastPlaybackStatus = message.Cancelled ? "CANCELLED" : "NOT_CURRENT"; }
                }
                catch (Exception ex)
                {
                    lock (_sync)
                    {
                        // Keeps cue, exception type and message; the next successful playback
                        // clears it.
                        _lastPlaybackError = message.CueId + ": " + ex.GetType().Name + ": " + ex.Message;
                        _lastPlaybackCue = message.CueId;
                        _lastPlaybackStatus = "FAILED";
                    }
                }
                finally
                {
                    // Cleared in every outcome so IsSpeaking and StopActive stop treating this
                    // message as active.
                    lock (_sync) { _speaking = false; }
                }
            }
        }

        private static bool Valid(VoiceAudioMessage message)
        {
            // PCM16 WAV requires at least the 44-byte header.
            return message != null && message.Audio != null && message.Audio.Length >= 44
                && !String.IsNullOrWhiteSpace(message.CueId);
        }

        /// <summary>
        /// Same test CancelPendingCoaching uses to pick entries for removal: a Chief cue, not a
        /// requested answer, classed optional.
        /// </summary>
        private static bool OptionalCoaching(VoiceAudioMessage message)
        {
            return string.Equals(message.Role, "CHIEF", StringComparison.OrdinalIgnoreCase)
                && !message.IsRequestedAnswer
                && VoiceQuietPolicy.IsOptional(message.CueId);
        }

        /// <summary>
        /// Runs once per enqueue under the lock; the stored RadioPriority is what EnqueueByPriority
        /// and EnqueueSpotter order by.
        /// </summary>
        private void Prepare(VoiceAudioMessage message)
        {
            message.RadioPriority = VoiceRadioPolicy.Priority(message);
            message.MaximumAgeSeconds = VoiceRadioPolicy.MaximumAgeSeconds(message);
            message.RadioTopic = VoiceRadioPolicy.Topic(message.CueId);
        }

        /// <summary>
        /// Shares the Audio array and StillRelevant delegate and keeps QueuedUtc, so age counts
        /// from the original queuing: a priority-70 cue with a 15-second limit first queued 16
        /// seconds earlier expires instead of resuming. Cancelled is not copied from the original.
        /// </summary>
        private static VoiceAudioMessage ReplayCopy(VoiceAudioMessage source)
        {
            return new VoiceAudioMessage {
                CueId = source.CueId,
                Role = source.Role,
                Text = source.Text,
                Audio = source.Audio,
                VolumePercent = source.VolumePercent,
                IsRequestedAnswer = source.IsRequestedAnswer,
                IsAutomaticTraffic = source.IsAutomaticTraffic,
                StillRelevant = source.StillRelevant,
                QueuedUtc = source.QueuedUtc,
                RadioPriority = source.RadioPriority,
                MaximumAgeSeconds = source.MaximumAgeSeconds,
                RadioTopic = source.RadioTopic
            };
        }

        /// <summary>
        /// Case-insensitive on cue id; the last started message counts only while it is still
        /// playing.
        /// </summary>
        private bool DuplicateOfActiveOrPending(VoiceAudioMessage message)
        {
            if (_speaking && _lastStarted != null && string.Equals(_lastStarted.CueId, message.CueId, StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (VoiceAudioMessage pending in _pending)
                if (string.Equals(pending.CueId, message.CueId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Drops pending cues on the incoming topic unless they rank strictly higher: an incoming
        /// red-flag cue (90) removes a pending 70 "flag" cue, while an incoming 70 "flag" cue
        /// leaves a pending red flag in place. An empty topic removes nothing.
        /// </summary>
        private void RemoveSupersededTopic(VoiceAudioMessage incoming)
        {
            if (string.IsNullOrEmpty(incoming.RadioTopic)) return;
            int count = _pending.Count;
            for (int index = 0; index < count; index++)
            {
                VoiceAudioMessage pending = _pending.Dequeue();
                if (!string.Equals(pending.RadioTopic, incoming.RadioTopic, StringComparison.OrdinalIgnoreCase)
                    || VoiceRadioPolicy.Priority(pending) > incoming.RadioPriority)
                    _pending.Enqueue(pending);
            }
        }

        /// <summary>
        /// Requested answers are kept whatever their rank; entries at or above the threshold keep
        /// their order.
        /// </summary>
        private void RemovePendingBelow(int priority)
        {
            int count = _pending.Count;
            for (int index = 0; index < count; index++)
            {
                VoiceAudioMessage pending = _pending.Dequeue();
                if (pending.IsRequestedAnswer || VoiceRadioPolicy.Priority(pending) >= priority) _pending.Enqueue(pending);
            }
        }

        /// <summary>
        /// Picks one entry strictly below the threshold, skipping requested answers; ties go to the
        /// first found. Removal is by reference, so an equal message elsewhere is not touched.
        /// </summary>
        private bool RemoveLowestPriorityBelow(int priority)
        {
            VoiceAudioMessage lowest = null;
            foreach (VoiceAudioMessage pending in _pending)
            {
                if (pending.IsRequestedAnswer || VoiceRadioPolicy.Priority(pending) >= priority) continue;
                if (lowest == null || VoiceRadioPolicy.Priority(pending) < VoiceRadioPolicy.Priority(lowest)) lowest = pending;
            }
            if (lowest == null) return false;
            int count = _pending.Count;
            for (int index = 0; index < count; index++)
            {
                VoiceAudioMessage pending = _pending.Dequeue();
                if (!object.ReferenceEquals(pending, lowest)) _pending.Enqueue(pending);
            }
            return true;
        }

        /// <summary>
        /// Inserts before the first entry of strictly lower priority, giving first-in order among
        /// equals: pending [100, 70, 40, 40] with incoming 60 becomes [100, 70, 60, 40, 40]; with
        /// incoming 40 it goes last.
        /// </summary>
        private void EnqueueByPriority(VoiceAudioMessage incoming)
        {
            Queue<VoiceAudioMessage> rebuilt = new Queue<VoiceAudioMessage>();
            bool inserted = false;
            foreach (VoiceAudioMessage pending in _pending)
            {
                if (!inserted && incoming.RadioPriority > VoiceRadioPolicy.Priority(pending))
                {
                    rebuilt.Enqueue(incoming);
                    inserted = true;
                }
                rebuilt.Enqueue(pending);
            }
            if (!inserted) rebuilt.Enqueue(incoming);
            _pending.Clear();
            foreach (VoiceAudioMessage pending in rebuilt) _pending.Enqueue(pending);
        }
    }

    /// <summary>
    /// Central communications order. Pit cues may retain explicit numeric hierarchy;
    /// the existing tactical categories keep their established order.
    /// </summary>
    public static class VoiceRadioPolicy
    {
        /// <summary>
        /// Priority returns exactly 10 for optional coaching; EnqueueChief treats an active clip at
        /// or below this as interruptible by regular traffic.
        /// </summary>
        public const int OptionalPriority = 10;
        /// <summary>
        /// Threshold for the purge-and-interrupt branch in EnqueueChief and the 25-second age
        /// limit.
        /// </summary>
        public const int CriticalPriority = 80;

        /// <summary>
        /// Checks run in order and the first match wins: Spotter role 100, safety and penalty cues
        /// 90, pit, flag, fuel, tyre and damage cues 70, requested answers 60, tactical cues 40,
        /// optional 10, everything else 30.
        /// </summary>
        public static int Priority(VoiceAudioMessage message)
        {
            if (message == null) return 0;
            if (string.Equals(message.Role, "SPOTTER", StringComparison.OrdinalIgnoreCase)) return 100;
            string cue = message.CueId ?? string.Empty;
            // These prefixes overlap the 70 list ("chief_flag_red" vs "chief_flag_",
            // "chief_damage_severe" vs "chief_damage"), so this test must stay first.
            if (StartsWithAny(cue, "chief_flag_red", "chief_flag_black", "chief_flag_safety_car", "chief_penalty_", "chief_tyre_detached", "chief_tyre_flat", "chief_damage_severe", "chief_crash_")) return 90;
            if (StartsWithAny(cue, "chief_box_", "chief_start_green", "chief_flag_", "chief_pit_exit_traffic", "chief_save_fuel", "chief_tyre_leak", "chief_tyre_critical_wear", "chief_damage"))
                return 70;
            // Requested answers rank above tactical chatter but below safety, flags and pit instructions.
            if (message.IsRequestedAnswer) return 60;
            // "chief_pit_exit_traffic" already matched at 70, so only other "chief_pit_exit_" cues
            // land at 40.
            if (StartsWithAny(cue, "chief_gap_", "chief_overtake", "chief_position_", "chief_slower_class_", "chief_faster_class_", "chief_slow_car_", "chief_opponent_", "chief_pit_exit_")) return 40;
            if (VoiceQuietPolicy.IsOptional(cue)) return OptionalPriority;
            return 30;
        }

        /// <summary>
        /// Cue-specific limits come before priority: crash cues rank 90 but last only 3 s, and
        /// "chief_start_green" uses a case-sensitive exact match unlike the prefix tests. Otherwise
        /// a red flag (90) gets 25 s, a gap cue (40) 7 s, an unmatched cue (30) 5 s.
        /// </summary>
        public static int MaximumAgeSeconds(VoiceAudioMessage message)
        {
            string cue = message == null ? string.Empty : (message.CueId ?? string.Empty);
            if (cue.StartsWith("chief_box_", StringComparison.OrdinalIgnoreCase)) return 6;
            if (cue.StartsWith("chief_crash_", StringComparison.OrdinalIgnoreCase)) return 3;
            if (cue == "chief_start_green") return 3;
            int priority = Priority(message);
            if (priority >= 100) return 4;
            if (priority >= CriticalPriority) return 25;
            if (priority >= 70) return 15;
            // Only reached below 70, where a requested answer is always 60, so this gives answers
            // 10 s.
            if (message != null && message.IsRequestedAnswer) return 10;
            if (priority >= 40) return 7;
            return 5;
        }

        /// <summary>
        /// Cues sharing a topic supersede each other in EnqueueChief; an empty result opts out. The
        /// four Spotter names need a case-sensitive exact match, and "chief_damage_severe" falls
        /// under "damage".
        /// </summary>
        public static string Topic(string cueId)
        {
            string value = cueId ?? string.Empty;
            if (value == "car_left" || value == "car_right" || value == "clear" || value == "three_wide") return "spotter";
            if (value.StartsWith("rejoin_", StringComparison.OrdinalIgnoreCase)) return "rejoin";
            if (value.StartsWith("chief_box_", StringComparison.OrdinalIgnoreCase)) return "pit_instruction";
            if (value.StartsWith("chief_flag_", StringComparison.OrdinalIgnoreCase)) return "flag";
            if (value.StartsWith("chief_gap_attack", StringComparison.OrdinalIgnoreCase) || value.StartsWith("chief_gap_ahead", StringComparison.OrdinalIgnoreCase)) return "gap_ahead";
            if (value.StartsWith("chief_gap_defend", StringComparison.OrdinalIgnoreCase) || value.StartsWith("chief_gap_behind", StringComparison.OrdinalIgnoreCase)) return "gap_behind";
            if (value.StartsWith("chief_position_", StringComparison.OrdinalIgnoreCase)) return "position";
            if (value.StartsWith("chief_sector_", StringComparison.OrdinalIgnoreCase)) return "sector";
            if (value.StartsWith("chief_lap_", StringComparison.OrdinalIgnoreCase)) return "lap";
            if (value.StartsWith("chief_tyre_", StringComparison.OrdinalIgnoreCase) || value.StartsWith("chief_tyres_", StringComparison.OrdinalIgnoreCase)) return "tyres";
            if (value.StartsWith("chief_brake_", StringComparison.OrdinalIgnoreCase) || value.StartsWith("chief_brakes_", StringComparison.OrdinalIgnoreCase)) return "brakes";
            if (value.StartsWith("chief_damage", StringComparison.OrdinalIgnoreCase)) return "damage";
            if (value.StartsWith("chief_crash_", StringComparison.OrdinalIgnoreCase)) return "impact";
            if (value.StartsWith("chief_penalty_", StringComparison.OrdinalIgnoreCase)) return "penalty";
            if (value.StartsWith("chief_slow_car_", StringComparison.OrdinalIgnoreCase) || value.StartsWith("chief_slower_class_", StringComparison.OrdinalIgnoreCase)) return "traffic_ahead";
            if (value.StartsWith("chief_faster_class_", StringComparison.OrdinalIgnoreCase)) return "traffic_behind";
            return string.Empty;
        }

        private static bool StartsWithAny(string value, params string[] prefixes)
        {
            foreach (string prefix in prefixes)
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>
    /// Scales loaded PCM16 samples immediately before playback. This affects only the
    /// played copy; the source bytes remain untouched.
    /// </summary>
    public sealed class WavAudioBackend : IVoiceAudioBackend
    {
        /// <summary>
        /// Guards _active and _completed, which are set only while a clip plays so Stop can reach
        /// the current player.
        /// </summary>
        private readonly object _sync = new object();
        private SoundPlayer _active;
        private ManualResetEvent _completed;

        /// <summary>
        /// Blocks the calling thread until the clip's computed duration passes or Stop signals
        /// completion.
        /// </summary>
        public void Play(VoiceAudioMessage message)
        {
            byte[] loaded = ScalePcm16(message.Audio,
                Math.Max(0, Math.Min(100, message.VolumePercent)));
            using (MemoryStream content = new MemoryStream(loaded, false))
            using (SoundPlayer player = new SoundPlayer(content))
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                try
                {
                    player.Load();
                    int durationMilliseconds = DurationMilliseconds(loaded);
                    // Zero means the header did not yield PCM16 data and a byte rate, or the clip
                    // is over five minutes; Work reports the throw as FAILED.
                    if (durationMilliseconds <= 0) throw new InvalidDataException("Ongeldige WAV-duur.");
                    lock (_sync)
                    {
                        // Paired with StopActive, which sets Cancelled before calling Stop: if
                        // Stop took this lock first the flag is already set and nothing plays;
                        // otherwise Stop finds _active and cuts it.
                        if (message.Cancelled) return;
                        _active = player;
                        _completed = completed;
                        // SoundPlayer.Play returns immediately, so the wait below is what makes
                        // this method block.
                        player.Play();
                    }
                    completed.WaitOne(durationMilliseconds);
                }
                finally
                {
                    lock (_sync)
                    {
                        // Only the player still registered is stopped and unregistered.
                        if (ReferenceEquals(_active, player))
                        {
                            player.Stop();
                            _active = null;
                            _completed = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Setting the event in finally releases a blocked Play even if stopping the player throws.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                try { if (_active != null) _active.Stop(); }
                finally { if (_completed != null) _completed.Set(); }
            }
        }

        /// <summary>
        /// Walks the chunks a second time for the fmt byte rate. Example: 16000 data bytes at 32000
        /// bytes per second gives 500 ms, returned as 550 with the 50 ms margin.
        /// </summary>
        public static int DurationMilliseconds(byte[] wav)
        {
            int dataOffset;
            int dataLength;
            if (wav == null || !TryFindPcm16Data(wav, out dataOffset, out dataLength)) return 0;
            int chunkOffset = 12;
            while (chunkOffset + 8 <= wav.Length)
            {
                int length = ReadInt32(wav, chunkOffset + 4);
                // Rejects a declared length that is negative or runs past the buffer.
                if (length < 0 || length > wav.Length - chunkOffset - 8) return 0;
                if (Text(wav, chunkOffset) == "fmt " && length >= 16)
                {
                    // The byte rate sits at offset 8 of the fmt payload, which starts 8 bytes
                    // after the chunk header.
                    int byteRate = ReadInt32(wav, chunkOffset + 16);
                    if (byteRate <= 0) return 0;
                    double milliseconds = Math.Ceiling(1000.0 * dataLength / byteRate);
                    return milliseconds > 0 && milliseconds <= 300000 ? (int)milliseconds + 50 : 0;
                }
                // Chunks are padded to an even length, so an odd length skips one extra byte.
                chunkOffset += 8 + length + (length & 1);
            }
            return 0;
        }

        /// <summary>
        /// Stop only; the player and event belong to the Play call that created them.
        /// </summary>
        public void Dispose() { Stop(); }

        /// <summary>
        /// Always works on a copy; if no PCM16 data chunk is found the copy is returned unscaled.
        /// Samples are little-endian 16-bit: 4096 at 50 % becomes 2048 (bytes 0x00, 0x08).
        /// </summary>
        public static byte[] ScalePcm16(byte[] source, int volumePercent)
        {
            if (source == null) throw new ArgumentNullException("source");
            byte[] playback = (byte[])source.Clone();
            int offset;
            int length;
            if (!TryFindPcm16Data(playback, out offset, out length)) return playback;
            double factor = Math.Max(0, Math.Min(100, volumePercent)) / 100.0;
            int end = Math.Min(playback.Length, offset + length);
            // An odd trailing byte in the data chunk is left as it is.
            for (int index = offset; index + 1 < end; index += 2)
            {
                short sample = (short)(playback[index] | (playback[index + 1] << 8));
                // Math.Round rounds midpoints to even, so 3 at 50 % gives 2 and 5 at 50 % also
                // gives 2.
                int scaled = (int)Math.Round(sample * factor);
                if (scaled < -32768) scaled = -32768;
                if (scaled > 32767) scaled = 32767;
                playback[index] = (byte)(scaled & 0xff);
                playback[index + 1] = (byte)((scaled >> 8) & 0xff);
            }
            return playback;
        }

        /// <summary>
        /// Requires at least 44 bytes, "RIFF" at 0 and "WAVE" at 8, then a data chunk preceded by
        /// an fmt chunk with format code 1 (PCM) and 16 bits per sample.
        /// </summary>
        private static bool TryFindPcm16Data(byte[] wav, out int dataOffset, out int dataLength)
        {
            dataOffset = 0;
            dataLength = 0;
            if (wav.Length < 44 || Text(wav, 0) != "RIFF" || Text(wav, 8) != "WAVE") return false;
            bool validFormat = false;
            int chunkOffset = 12;
            while (chunkOffset + 8 <= wav.Length)
            {
                string name = Text(wav, chunkOffset);
                int length = ReadInt32(wav, chunkOffset + 4);
                int valueOffset = chunkOffset + 8;
                // Bounds check before any field of the chunk is read, so a truncated or oversized
                // length ends the search.
                if (length < 0 || valueOffset + length > wav.Length) return false;
                if (name == "fmt " && length >= 16)
                {
                    int format = ReadInt16(wav, valueOffset);
                    int sampleBits = ReadInt16(wav, valueOffset + 14);
                    // A later fmt chunk replaces this result, so only the fmt seen most recently
                    // before data counts.
                    validFormat = format == 1 && sampleBits == 16;
                }
                else if (name == "data")
                {
                    if (!validFormat) return false;
                    dataOffset = valueOffset;
                    dataLength = length;
                    return true;
                }
                // Advances past payload plus pad byte; a zero length still moves eight bytes, so
                // the loop ends.
                chunkOffset = valueOffset + length + (length & 1);
            }
            return false;
        }

        private static string Text(byte[] value, int offset)
        {
            return Encoding.ASCII.GetString(value, offset, 4);
        }

        private static int ReadInt32(byte[] value, int offset)
        {
            // Little-endian; a set top bit yields a negative value, which the callers reject as a
            // length.
            return value[offset] | (value[offset + 1] << 8) | (value[offset + 2] << 16) | (value[offset + 3] << 24);
        }

        private static int ReadInt16(byte[] value, int offset)
        {
            // Zero-extended, so the result is 0 to 65535 and is never negative.
            return value[offset] | (value[offset + 1] << 8);
        }
    }

    /// <summary>
    /// Owns the first-observation and grid-release protection for automatic Chief cues.
    /// </summary>
    public sealed class VoiceAutomaticCueGate
    {
        /// <summary>
        /// Set once the car is seen moving at 35 km/h or more on a lap above zero outside the pit
        /// lane; stays set until a reset, a new session or a lap decrease.
        /// </summary>
        private bool _armed;
        private bool _gridCountdownSeen;
        /// <summary>
        /// Time the start release was observed; anchors the three-second window after the green.
        /// </summary>
        private DateTime _greenReleasedUtc = DateTime.MinValue;
        private string _session = string.Empty;
        /// <summary>
        /// Starts at -1 so the first sample of a session is never treated as a lap decrease.
        /// </summary>
        private int _lastLap = -1;

        /// <summary>
        /// Decides per telemetry snapshot whether automatic Chief cues may play: rejects stale
        /// data, allows the race-start countdown and release, then allows ordinary cues only once
        /// the car has moved.
        /// </summary>
        public bool Allows(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            // A missing timestamp, one more than 1 s ahead of now or more than 2 s old, a blank
            // session or a negative lap resets all state and blocks.
            if (snapshot == null || snapshot.SourceTimestampUtc == DateTime.MinValue
                || snapshot.SourceTimestampUtc > now.AddSeconds(1) || (now - snapshot.SourceTimestampUtc).TotalSeconds > 2.0
                || string.IsNullOrWhiteSpace(snapshot.SessionType) || snapshot.CurrentLap < 0)
            {
                Reset();
                return false;
            }
            string session = snapshot.SessionType.Trim();
            // A new session name, or a lap lower than the last positive one (1 back to 0), clears
            // arming and start tracking.
            if (!string.Equals(_session, session, StringComparison.OrdinalIgnoreCase)
                || (_lastLap > 0 && snapshot.CurrentLap < _lastLap))
            {
                _armed = false;
                _gridCountdownSeen = false;
                _session = session;
                _greenReleasedUtc = DateTime.MinValue;
            }
            _lastLap = snapshot.CurrentLap;
            // Start-window rules apply only in a race session on lap 0 or 1 while out of the pit
            // lane.
            bool raceSafety = session.IndexOf("RACE", StringComparison.OrdinalIgnoreCase) >= 0 && snapshot.CurrentLap <= 1
                && !snapshot.InPitLane;
            // Game phases 2 to 4, or a green flag reported but not yet shown, count as the
            // countdown; it is allowed and remembered.
            bool pre = raceSafety && ((snapshot.GamePhaseAvailable && snapshot.GamePhase >= 2 && snapshot.GamePhase <= 4)
                || (!snapshot.GamePhaseAvailable && snapshot.GreenFlagAvailable && !snapshot.GreenFlag));
            if (pre) { _gridCountdownSeen = true; return true; }
            // The release counts only after a countdown was seen; it clears that mark so it is
            // recorded once. Example: phase 3 then phase 5 at time t allows both samples and
            // records t.
            bool green = raceSafety && _gridCountdownSeen && ((snapshot.GamePhaseAvailable && snapshot.GamePhase == 5)
                || (!snapshot.GamePhaseAvailable && snapshot.GreenFlagAvailable && snapshot.GreenFlag));
            if (green)
            {
                _gridCountdownSeen = false;
                _greenReleasedUtc = now;
                return true;
            }
            // For three seconds after the observed release, green race samples on lap one
            // remain allowed unless red, yellow or safety car status is reported.
            if (raceSafety && _greenReleasedUtc != DateTime.MinValue && now >= _greenReleasedUtc
                && (now - _greenReleasedUtc).TotalSeconds < 3.0 && !snapshot.RedFlag
                && !snapshot.YellowFlag && !snapshot.SafetyCarActive
                && ((snapshot.GamePhaseAvailable && snapshot.GamePhase == 5)
                    || (!snapshot.GamePhaseAvailable && snapshot.GreenFlagAvailable && snapshot.GreenFlag)))
                return true;
            // Outside those windows cues need arming: lap above zero, not in the pit lane, and a
            // finite speed of at least 35 km/h.
            if (!_armed && snapshot.CurrentLap > 0 && !snapshot.InPitLane && !double.IsNaN(snapshot.SpeedKmh)
                && !double.IsInfinity(snapshot.SpeedKmh) && snapshot.SpeedKmh >= 35) _armed = true;
            return _armed;
        }

        /// <summary>
        /// Puts the gate back to its initial state, so the next sample is treated as the first of a
        /// new session.
        /// </summary>
        public void Reset()
        {
            _armed = false;
            _gridCountdownSeen = false;
            _session = string.Empty;
            _greenReleasedUtc = DateTime.MinValue;
            _lastLap = -1;
        }
    }
}
