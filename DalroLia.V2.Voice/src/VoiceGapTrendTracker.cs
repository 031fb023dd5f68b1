/*
 * Keeps a short gap history to the class opponent ahead and the one behind, and answers whether
 * either gap has been shrinking steadily. Observe clears all history when a snapshot is stale, in
 * the pits, lacks opponent data or falls under a yellow, red or safety car. It also clears it when
 * the snapshot sequence breaks. Otherwise each snapshot is passed to the matching History.
 * IsClosing asks that History about the opponent currently named in the snapshot, and only while
 * the last accepted source time is recent.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;


namespace DalroLia.V2.Voice
{
    public sealed class VoiceGapTrendTracker
    {
        private readonly History _ahead = new History();
        private readonly History _behind = new History();
        private DateTime _lastSource;
        private int _lap = -1;
        private string _session;
        private double _timeLeft = Double.NaN;

        public void Reset()
        {
            _ahead.Reset();
            _behind.Reset();
            _lastSource = DateTime.MinValue;
            _lap = -1;
            _session = null;
            _timeLeft = Double.NaN;
        }

        public void Observe(ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            // Any of these conditions means the current gaps are not worth trending, so both
            // histories are dropped rather than left to resume later with a hole in them.
            if (value == null || value.SourceTimestampUtc == DateTime.MinValue || (now - value.SourceTimestampUtc).TotalSeconds > 2 || value.SourceTimestampUtc > now.AddSeconds(1) || value.InPitLane || value.CurrentLap <= 0 || !value.ClassOpponentDataAvailable || (value.YellowFlagAvailable && value.YellowFlag) || (value.RedFlagAvailable && value.RedFlag) || (value.SafetyCarAvailable && value.SafetyCarActive))
            {
                Reset();
                return;
            }

            string session = (value.SessionType ?? String.Empty).Trim().ToUpperInvariant();
            DateTime sourceTime = value.SourceTimestampUtc;
            // A break in continuity restarts tracking before the new sample is stored: source time
            // went backwards or skipped more than 5 s, the lap count fell, the session type
            // changed, or time left rose by over 10 s (a restarted session).
            if (_lastSource == DateTime.MinValue || sourceTime < _lastSource || (sourceTime - _lastSource).TotalSeconds > 5 || value.CurrentLap < _lap || session != _session || (Finite(_timeLeft) && Finite(value.SessionTimeLeftSeconds) && value.SessionTimeLeftSeconds > _timeLeft + 10))
                Reset();
            _lastSource = sourceTime;
            _session = session;
            _lap = value.CurrentLap;
            _timeLeft = value.SessionTimeLeftSeconds;
            // An opponent that is off track or pitting is passed as not on track, which clears
            // that side's history.
            _ahead.Observe(value.ClassOpponentAheadId, value.ClassOpponentAheadOnTrack && !value.OpponentAheadPitting, value.GapAheadSeconds, sourceTime);
            _behind.Observe(value.ClassOpponentBehindId, value.ClassOpponentBehindOnTrack && !value.OpponentBehindPitting, value.GapBehindSeconds, sourceTime);
        }

        public bool IsClosing(bool ahead, ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            // Freshness is judged on the last source time Observe accepted, not on the passed
            // snapshot, so a tracker that has not been fed for over 2 s reports nothing.
            if (value == null || (now - _lastSource).TotalSeconds > 2 || _lastSource > now.AddSeconds(1))
                return false;
            return (ahead ? _ahead : _behind).IsClosing(ahead ? value.ClassOpponentAheadId : value.ClassOpponentBehindId);
        }

        private static bool Finite(double x)
        {
            return !Double.IsNaN(x) && !Double.IsInfinity(x);
        }

        private sealed class History
        {
            private readonly List<Sample> _samples = new List<Sample>(16);
            private string _id;

            public void Reset()
            {
                _id = null;
                _samples.Clear();
            }

            public void Observe(string id, bool onTrack, double gap, DateTime time)
            {
                // Gaps outside 0.1 to 59.9 s, or a missing id, clear the history so stale samples
                // never mix with a later opponent.
                if (!onTrack || String.IsNullOrWhiteSpace(id) || !Finite(gap) || gap < 0.1 || gap > 59.9)
                {
                    Reset();
                    return;
                }

                if (id != _id)
                {
                    Reset();
                    _id = id;
                }

                if (_samples.Count > 0)
                {
                    Sample previous = _samples[_samples.Count - 1];
                    double jump = Math.Abs(gap - previous.Gap);
                    // A jump of more than 3 s between samples restarts the history but keeps the
                    // same opponent.
                    if (jump > 3.0)
                    {
                        Reset();
                        _id = id;
                    }
                    else if ((time - previous.Time).TotalSeconds < 2)
                        return;
                }

                _samples.Add(new Sample { Time = time, Gap = gap });
                // Samples are added at least 2 s apart, so the 16-sample window covers roughly 30
                // s or more.
                if (_samples.Count > 16)
                    _samples.RemoveAt(0);
            }

            public bool IsClosing(string id)
            {
                // Closing needs at least 11 samples of the same opponent, spanning 20 s, with the
                // gap down by at least 0.8 s overall.
                if (id != _id || _samples.Count < 11)
                    return false;
                Sample first = _samples[0];
                Sample last = _samples[_samples.Count - 1];
                if ((last.Time - first.Time).TotalSeconds < 20 || first.Gap - last.Gap < 0.8)
                    return false;
                int closingSteps = 0;
                for (int i = 1; i < _samples.Count; i++)
                    if (_samples[i - 1].Gap - _samples[i].Gap >= 0.02)
                        closingSteps++;
                // With 11 samples there are 10 steps, so at least ceil(7.5) = 8 must each shrink
                // by 0.02 s or more. The latest gap must also sit 0.04 s below the sample two
                // earlier, so the closing trend is still going.
                return closingSteps >= Math.Ceiling((_samples.Count - 1) * 0.75) && last.Gap < _samples[_samples.Count - 3].Gap - 0.04;
            }

            private sealed class Sample
            {
                public DateTime Time;
                public double Gap;
            }
        }
    }
}
