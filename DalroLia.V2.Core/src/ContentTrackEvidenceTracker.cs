/*
 * Called once per telemetry sample, it decides when track-length and sector evidence is worth
 * logging. Its state is keyed by a fingerprint of track and layout, and it resets on disconnect,
 * on a blank track id or on a DateTime.MinValue timestamp. After a two-second warm-up for each
 * key, the length is logged once, when it has stayed within 0.01 m for two seconds. Each sector
 * index from 0 to 3 is logged at most once, on a change into it, together with its lap-distance
 * percentage.
 */
using System;

namespace DalroLia.V2.Core {
    public sealed class ContentTrackEvidenceTracker {
        string _key;
        DateTime _firstSeenUtc;
        bool _lengthLogged;
        double? _lengthCandidate;
        DateTime _lengthFirstSeenUtc;
        int _sectorMask;
        int? _previousSector;

        public ContentTrackEvidence Observe(bool connected, string trackId, string layoutId, double? lengthMetres, int? sectorIndex, double? lapDistancePercent, DateTime nowUtc) {
            var evidence = new ContentTrackEvidence();
            if (!connected) { Reset(); return evidence; }
            if (string.IsNullOrWhiteSpace(trackId) || nowUtc == DateTime.MinValue) { Reset(); return evidence; }
            // A blank layout falls back to the track id, and the empty driver fields limit the key
            // to track and layout.
            var key = ContentConnectionIdentity.Fingerprint(true, trackId, string.IsNullOrWhiteSpace(layoutId) ? trackId : layoutId, "", "", "", "");
            if (!string.Equals(_key, key, StringComparison.Ordinal)) {
                _key = key; _firstSeenUtc = nowUtc; _lengthLogged = false; _lengthCandidate = null; _lengthFirstSeenUtc = DateTime.MinValue;
                _sectorMask = 0; _previousSector = null;
            }
            var validLength = lengthMetres.HasValue && !double.IsNaN(lengthMetres.Value) && !double.IsInfinity(lengthMetres.Value) &&
                lengthMetres.Value >= 100 && lengthMetres.Value <= 50000;
            if (!validLength) { _lengthCandidate = null; _lengthFirstSeenUtc = DateTime.MinValue; }
            else if (!_lengthCandidate.HasValue || Math.Abs(_lengthCandidate.Value - lengthMetres.Value) > 0.01) {
                _lengthCandidate = lengthMetres.Value; _lengthFirstSeenUtc = nowUtc;
            }
            var validSector = sectorIndex.HasValue && sectorIndex.Value >= 0 && sectorIndex.Value <= 3;
            var changed = validSector && _previousSector.HasValue && _previousSector.Value != sectorIndex.Value;
            // An invalid sector clears the previous one, so a move from an invalid value to sector
            // 2 is not a change.
            _previousSector = validSector ? sectorIndex : null;

            // The warm-up also holds when the clock steps back before _firstSeenUtc. Sector
            // tracking above is still updated during it.
            if (nowUtc < _firstSeenUtc || (nowUtc - _firstSeenUtc).TotalSeconds < 2) return evidence;
            if (!_lengthLogged && validLength && _lengthFirstSeenUtc != DateTime.MinValue && (nowUtc - _lengthFirstSeenUtc).TotalSeconds >= 2) {
                evidence.LogLength = true; evidence.LengthMetres = lengthMetres.Value; _lengthLogged = true;
            }
            // Each sector has one bit in _sectorMask. For example, a move from 0 into 1 at 33.2%
            // logs sector 1 and sets bit 2, and later moves into sector 1 are ignored until the
            // key changes.
            if (changed && lapDistancePercent.HasValue && !double.IsNaN(lapDistancePercent.Value) && !double.IsInfinity(lapDistancePercent.Value) &&
                lapDistancePercent.Value >= 0 && lapDistancePercent.Value <= 100 && (_sectorMask & (1 << sectorIndex.Value)) == 0) {
                evidence.LogSector = true; evidence.SectorIndex = sectorIndex.Value; evidence.LapDistancePercent = lapDistancePercent.Value; _sectorMask |= 1 << sectorIndex.Value;
            }
            return evidence;
        }
        void Reset() { _key = null; _firstSeenUtc = DateTime.MinValue; _lengthLogged = false; _lengthCandidate = null; _lengthFirstSeenUtc = DateTime.MinValue; _sectorMask = 0; _previousSector = null; }
    }
}
