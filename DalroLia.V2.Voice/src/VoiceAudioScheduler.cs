/*
 * Plays voice messages one at a time on a background thread through an audio backend, taking them
 * from a bounded queue ordered by radio priority. Enqueue and cancel calls run on the caller's
 * thread under one lock; they may drop, reorder or evict pending messages and stop the message
 * being played. The worker picks the next fresh message under the same lock but plays it outside
 * the lock, so a long playback does not hold up callers. Priority, maximum age and topic are taken
 * from VoiceRadioPolicy when a message is queued. Dispose stops the worker and then disposes the
 * backend.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DalroLia.V2.Voice
{
    /// <summary>
    /// Holds one clip plus scheduling data. Prepare overwrites the internal fields on every
    /// enqueue.
    /// </summary>
    public sealed class VoiceAudioMessage
    {
        public string CueId { get; set; }
        public string Role { get; set; }
        public string Text { get; set; }
        public byte[] Audio { get; set; }
        public int VolumePercent { get; set; }
        public bool IsRequestedAnswer { get; set; }
        /// <summary>
        /// Volatile because StopActive sets it under the lock while the worker reads it without the
        /// lock just before Play.
        /// </summary>
        internal volatile bool Cancelled;
        /// <summary>
        /// Set from the clock when the message is accepted. The worker drops the message once it
        /// has waited MaximumAgeSeconds, or at least one second.
        /// </summary>
        internal DateTime QueuedUtc;
        internal int RadioPriority;
        internal int MaximumAgeSeconds;
        internal string RadioTopic;
    }

    public sealed class VoiceAudioScheduler : IDisposable
    {
        private const int MaximumPending = 8;
        private readonly object _sync = new object();
        private readonly Queue<VoiceAudioMessage> _pending = new Queue<VoiceAudioMessage>();
        /// <summary>
        /// An AutoResetEvent stays signalled after a Set that arrives while the worker is busy. The
        /// worker's next WaitOne then returns at once, so no enqueue is missed.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly IVoiceAudioBackend _backend;
        private readonly Thread _worker;
        /// <summary>
        /// Supplies queue timestamps and the age check in Work. The one-argument constructor passes
        /// DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> _clock;
        private bool _stopping;
        private bool _speaking;
        /// <summary>
        /// Stays set after playback ends; only _speaking tells whether this message is still
        /// playing.
        /// </summary>
        private VoiceAudioMessage _lastStarted;

        public VoiceAudioScheduler(IVoiceAudioBackend backend)
            : this(backend, () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Starts the worker at once. It is a background thread, so it does not keep the process
        /// alive.
        /// </summary>
        public VoiceAudioScheduler(IVoiceAudioBackend backend, Func<DateTime> clock)
        {
            if (backend == null) throw new ArgumentNullException("backend");
            if (clock == null) throw new ArgumentNullException("clock");
            _backend = backend;
            _clock = clock;
            _worker = new Thread(Work) { IsBackground = true, Name = "DalroLia Voice Playback" };
            _worker.Start();
        }

        public int QueueDepth { get { lock (_sync) return _pending.Count; } }
        public bool IsSpeaking { get { lock (_sync) return _speaking; } }
        public VoiceAudioMessage LastStarted { get { lock (_sync) return _lastStarted; } }

        /// <summary>
        /// Returns false when the message is invalid, the scheduler is stopping, the same cue is
        /// playing or pending, or the queue is full with nothing lower to evict. At priority 80 or
        /// more, the message clears lower pending messages (except requested answers) and cuts off
        /// a lower-priority chief message. Below 80, a message that is neither an answer nor
        /// optional cuts off anything playing at priority 10 or less, and clears pending optional
        /// coaching too.
        /// </summary>
        public bool EnqueueChief(VoiceAudioMessage message)
        {
            if (!Valid(message)) return false;
            lock (_sync)
            {
                if (_stopping) return false;
                Prepare(message);
                if (DuplicateOfActiveOrPending(message)) return false;
                // Drops pending messages on the same topic unless their priority is strictly
                // higher, so a newer update replaces an older one of equal priority.
                RemoveSupersededTopic(message);
                if (message.RadioPriority >= 80)
                {
                    RemovePendingBelow(message.RadioPriority);
                    var active = _lastStarted;
                    if (_speaking && active != null && string.Equals(active.Role, "CHIEF", StringComparison.OrdinalIgnoreCase) &&
                        VoiceRadioPolicy.Priority(active) < message.RadioPriority)
                        StopActive();
                }
                else if (!message.IsRequestedAnswer && !VoiceQuietPolicy.IsOptional(message.CueId) &&
                         _speaking && _lastStarted != null && VoiceRadioPolicy.Priority(_lastStarted) <= 10)
                {
                    CancelPendingCoaching();
                    StopActive();
                }
                // With 8 pending, the message gets in only if some non-answer message below its
                // priority can be evicted; otherwise it is rejected.
                if (_pending.Count >= MaximumPending && !RemoveLowestPriorityBelow(message.RadioPriority)) return false;
                // The timestamp is taken after all checks, so age counts from acceptance.
                message.QueuedUtc = _clock();
                EnqueueByPriority(message);
            }
            _wake.Set();
            return true;
        }

        /// <summary>
        /// Any valid message is accepted while not stopping. The spotter message goes to the front,
        /// chief messages at priority 80 or more stay behind it in their old order, and everything
        /// else pending is discarded. Playback stops whatever its role, so the worker moves
        /// straight to the spotter message. No duplicate check or size limit applies here.
        /// </summary>
        public bool EnqueueSpotter(VoiceAudioMessage message)
        {
            if (!Valid(message)) return false;
            lock (_sync)
            {
                if (_stopping) return false;
                Prepare(message);
                message.QueuedUtc = _clock();
                var today = new Queue<VoiceAudioMessage>();
                foreach (var queued in _pending)
                    if (string.Equals(queued.Role, "CHIEF", StringComparison.OrdinalIgnoreCase) && VoiceRadioPolicy.Priority(queued) >= 80)
                        today.Enqueue(queued);
                _pending.Clear();
                _pending.Enqueue(message);
                foreach (var queued in today) _pending.Enqueue(queued);
                StopActive();
            }
            _wake.Set();
            return true;
        }


        /// <summary>
        /// Removes pending chief messages that are optional coaching and not requested answers.
        /// Dequeuing count times and re-enqueuing only the keepers preserves their order. The
        /// message being played is left alone.
        /// </summary>
        public void CancelPendingCoaching()
        {
            lock (_sync)
            {
                int count = _pending.Count;
                for (int i = 0; i < count; i++)
                {
                    var queued = _pending.Dequeue();
                    if (!string.Equals(queued.Role, "CHIEF", StringComparison.OrdinalIgnoreCase) ||
                        queued.IsRequestedAnswer || !VoiceQuietPolicy.IsOptional(queued.CueId))
                        _pending.Enqueue(queued);
                }
            }
        }
        /// <summary>
        /// Clears every pending chief message, and stops playback only if the message playing is a
        /// chief one.
        /// </summary>
        public void CancelChief()
        {
            lock (_sync)
            {
                int count = _pending.Count;
                for (int i = 0; i < count; i++)
                {
                    var queued = _pending.Dequeue();
                    if (!string.Equals(queued.Role, "CHIEF", StringComparison.OrdinalIgnoreCase))
                        _pending.Enqueue(queued);
                }
                if (_speaking && _lastStarted != null && string.Equals(_lastStarted.Role, "CHIEF", StringComparison.OrdinalIgnoreCase))
                    StopActive();
            }
        }

        /// <summary>
        /// The caller must hold _sync. Marking Cancelled covers a message the worker has taken but
        /// not yet passed to Play. Backend exceptions are swallowed so a failing stop cannot break
        /// an enqueue.
        /// </summary>
        private void StopActive()
        {
            if (!_speaking || _lastStarted == null) return;
            _lastStarted.Cancelled = true;
            try { _backend.Stop(); }
            catch { }
        }

        /// <summary>
        /// A second call returns at once because of _stopping. Waits up to two seconds for the
        /// worker and then interrupts it; the event and backend are disposed in either case.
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
                try { _worker.Interrupt(); }
                catch { }
            }
            _wake.Dispose();
            _backend.Dispose();
        }

        /// <summary>
        /// Loops until it sees _stopping. Stale messages are discarded within the same locked pass
        /// until a fresh one turns up. _speaking and _lastStarted are set before the lock is
        /// released, so StopActive can target the message. Play runs outside the lock with its
        /// exceptions swallowed, and the finally block clears _speaking so a failed clip does not
        /// block the next one.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                VoiceAudioMessage message = null;
                lock (_sync)
                {
                    if (_stopping) break;
                    while (_pending.Count > 0)
                    {
                        message = _pending.Dequeue();
                        // Example: with MaximumAgeSeconds 0 the limit is still 1 second, so a
                        // message queued 1.2 s ago is dropped.
                        if ((_clock() - message.QueuedUtc).TotalSeconds >= Math.Max(1, message.MaximumAgeSeconds))
                        {
                            message = null;
                            continue;
                        }
                        _speaking = true;
                        _lastStarted = message;
                        break;
                    }
                }
                if (message == null)
                {
                    // Waits without a timeout; a Set from an enqueue or from Dispose wakes it.
                    _wake.WaitOne();
                    continue;
                }
                try
                {
                    if (!message.Cancelled) _backend.Play(message);
                }
                catch { }
                finally
                {
                    lock (_sync) _speaking = false;
                }
            }
        }

        /// <summary>
        /// 44 bytes is the smallest canonical WAV header; an empty or whitespace CueId is refused.
        /// </summary>
        private static bool Valid(VoiceAudioMessage message)
        {
            return message != null && message.Audio != null && message.Audio.Length >= 44 &&
                   !string.IsNullOrWhiteSpace(message.CueId);
        }

        private static bool OptionalCoaching(VoiceAudioMessage message)
        {
            return string.Equals(message.Role, "CHIEF", StringComparison.OrdinalIgnoreCase) &&
                   !message.IsRequestedAnswer && VoiceQuietPolicy.IsOptional(message.CueId);
        }

        private void Prepare(VoiceAudioMessage message)
        {
            message.RadioPriority = VoiceRadioPolicy.Priority(message);
            message.MaximumAgeSeconds = VoiceRadioPolicy.MaximumAgeSeconds(message);
            message.RadioTopic = VoiceRadioPolicy.Topic(message.CueId);
        }

        /// <summary>
        /// Compares CueId case-insensitively against the playing message and every pending one.
        /// </summary>
        private bool DuplicateOfActiveOrPending(VoiceAudioMessage message)
        {
            if (_speaking && _lastStarted != null && string.Equals(_lastStarted.CueId, message.CueId, StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var queued in _pending)
                if (string.Equals(queued.CueId, message.CueId, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private void RemoveSupersededTopic(VoiceAudioMessage incoming)
        {
            if (string.IsNullOrEmpty(incoming.RadioTopic)) return;
            int count = _pending.Count;
            for (int i = 0; i < count; i++)
            {
                var queued = _pending.Dequeue();
                bool sameTopic = string.Equals(queued.RadioTopic, incoming.RadioTopic, StringComparison.OrdinalIgnoreCase);
                if (!sameTopic || VoiceRadioPolicy.Priority(queued) > incoming.RadioPriority)
                    _pending.Enqueue(queued);
            }
        }

        private void RemovePendingBelow(int priority)
        {
            int count = _pending.Count;
            for (int i = 0; i < count; i++)
            {
                var queued = _pending.Dequeue();
                if (queued.IsRequestedAnswer || VoiceRadioPolicy.Priority(queued) >= priority)
                    _pending.Enqueue(queued);
            }
        }

        /// <summary>
        /// Picks the lowest-priority pending message that is below the given priority and is not a
        /// requested answer; among ties, the first in queue order wins. Only that instance is
        /// removed, matched by reference.
        /// </summary>
        private bool RemoveLowestPriorityBelow(int priority)
        {
            VoiceAudioMessage victim = null;
            foreach (var queued in _pending)
            {
                if (queued.IsRequestedAnswer || VoiceRadioPolicy.Priority(queued) >= priority) continue;
                if (victim == null || VoiceRadioPolicy.Priority(queued) < VoiceRadioPolicy.Priority(victim))
                    victim = queued;
            }
            if (victim == null) return false;
            int count = _pending.Count;
            for (int i = 0; i < count; i++)
            {
                var queued = _pending.Dequeue();
                if (!ReferenceEquals(queued, victim)) _pending.Enqueue(queued);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the queue with the new message placed before the first pending message of
        /// strictly lower priority, so equal priorities keep arrival order. Example: with pending
        /// priorities 90, 50, 50, an incoming 50 gives 90, 50, 50, 50 and an incoming 60 gives 90,
        /// 60, 50, 50.
        /// </summary>
        private void EnqueueByPriority(VoiceAudioMessage incoming)
        {
            var queue = new Queue<VoiceAudioMessage>();
            bool inserted = false;
            foreach (var queued in _pending)
            {
                if (!inserted && incoming.RadioPriority > VoiceRadioPolicy.Priority(queued))
                {
                    queue.Enqueue(incoming);
                    inserted = true;
                }
                queue.Enqueue(queued);
            }
            if (!inserted) queue.Enqueue(incoming);
            _pending.Clear();
            foreach (var queued in queue) _pending.Enqueue(queued);
        }
    }
}
