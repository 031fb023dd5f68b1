/*
 * Decides when to speak a crash check-in from player impact telemetry. Observe drops stale
 * snapshots and takes a new baseline on a connection, vehicle or counter change. It then requires
 * crash calibration for this vehicle. A fresh impact above threshold starts a pending window, and
 * the peak magnitude is kept through it. After 0.6 s one normal or severe cue is returned, and
 * further cues wait 15 s. The caller reports a queued cue through Queued, which opens an 8 s quiet
 * window that HoldsNormalChief exposes along with any pending impact.
 */
using System;
using DalroLia.V2.Contracts;


namespace DalroLia.V2.Voice
{
    public sealed class VoiceImpactCueGate
    {
        private DateTime _lastIncidentUtc = DateTime.MinValue;
        private ModuleImpactTelemetrySnapshot _previous;
        private DateTime _pendingSinceUtc = DateTime.MinValue;
        private double _pendingMagnitude;

        public DateTime QuietUntilUtc { get; private set; } = DateTime.MinValue;
        public string Status { get; private set; }

        public VoiceCue Observe(ModuleImpactTelemetrySnapshot value, VoiceSettings settings, DateTime now)
        {
            if (!Fresh(value, now))
            {
                Reset();
                Status = "NO_FRESH_PLAYER_IMPACT";
                return null;
            }

            // A baseline snapshot only records the counters, so an impact already in the telemetry
            // when tracking starts or restarts is never announced.
            bool baseline = _previous == null || _previous.ConnectionEpoch != value.ConnectionEpoch || _previous.VehicleKey != value.VehicleKey || _previous.VehicleId != value.VehicleId || value.ElapsedSeconds < _previous.ElapsedSeconds || value.LastImpactSeconds < _previous.LastImpactSeconds;
            bool newer = !baseline && value.LastImpactSeconds > _previous.LastImpactSeconds;
            _previous = value;

            if (baseline)
            {
                QuietUntilUtc = _lastIncidentUtc = _pendingSinceUtc = DateTime.MinValue;
                Status = "BASELINE";
                return null;
            }

            if (!Calibrated(settings) || settings.CrashCalibrationVehicleKey != value.VehicleKey)
            {
                _pendingSinceUtc = DateTime.MinValue;
                Status = "CALIBRATION_REQUIRED";
                return null;
            }

            Status = "MONITORING";
            // The impact must be new, recent and strong. For example, elapsed 100.4 with the last
            // impact at 99.8 is 0.6 s old and passes. It must also come at least 15 s after the
            // last confirmed incident and reach the calibrated threshold.
            if (newer && value.LastImpactSeconds > 0 && value.ElapsedSeconds - value.LastImpactSeconds <= 1.0 && (now - _lastIncidentUtc).TotalSeconds >= 15 && value.Magnitude >= settings.CrashImpactThreshold)
            {
                if (_pendingSinceUtc == DateTime.MinValue)
                {
                    _pendingSinceUtc = now;
                    _pendingMagnitude = value.Magnitude;
                }
                else
                {
                    // Further impacts during the pending window only raise the peak and do not
                    // restart the 0.6 s timer.
                    _pendingMagnitude = Math.Max(_pendingMagnitude, value.Magnitude);
                }
            }

            if (_pendingSinceUtc == DateTime.MinValue)
                return null;

            Status = "CONFIRMING_IMPACT";
            // The cue is held for 0.6 s so a multi-hit crash is judged by its hardest hit.
            if ((now - _pendingSinceUtc).TotalSeconds < 0.6)
                return null;

            _pendingSinceUtc = DateTime.MinValue;
            _lastIncidentUtc = now;
            Status = "INCIDENT_CONFIRMED";
            // The severe line is chosen when the peak reaches the severe threshold, otherwise the
            // standard check-in is returned.
            return _pendingMagnitude >= settings.SevereCrashImpactThreshold
                ? new VoiceCue("chief_crash_severe_check_in", "That was a fucking hard hit. Are you okay?")
                : new VoiceCue("chief_crash_check_in", "That was a big hit. You okay?");
        }

        public bool HoldsNormalChief(DateTime now)
        {
            // Other chief speech is held while an impact is being confirmed and during the quiet
            // window after a crash cue is queued.
            return _pendingSinceUtc != DateTime.MinValue || now < QuietUntilUtc;
        }

        public void Queued(DateTime now)
        {
            QuietUntilUtc = now.AddSeconds(8);
        }

        public static bool AllowedDuringPause(string cueId)
        {
            // These are the cue families that may still play during the pause: crash, box, flag
            // and penalty prefixes (case-insensitive) plus two exact tyre ids.
            string id = cueId ?? String.Empty;
            return id.StartsWith("chief_crash_", StringComparison.OrdinalIgnoreCase) || id.StartsWith("chief_box_", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("chief_flag_", StringComparison.OrdinalIgnoreCase) || id.StartsWith("chief_penalty_", StringComparison.OrdinalIgnoreCase) ||
                id == "chief_tyre_flat" || id == "chief_tyre_detached";
        }

        public void Reset()
        {
            _previous = null;
            _lastIncidentUtc = _pendingSinceUtc = QuietUntilUtc = DateTime.MinValue;
            Status = "NO_FRESH_PLAYER_IMPACT";
        }

        public static bool Calibrated(VoiceSettings settings)
        {
            // Calibration counts only when it is marked verified, names a vehicle, and has
            // positive thresholds with severe strictly above standard.
            return settings != null && settings.CrashThresholdsVerified &&
                !String.IsNullOrWhiteSpace(settings.CrashCalibrationVehicleKey) && Positive(settings.CrashImpactThreshold) && Positive(settings.SevereCrashImpactThreshold) &&
                settings.SevereCrashImpactThreshold > settings.CrashImpactThreshold;
        }

        public static bool Fresh(ModuleImpactTelemetrySnapshot value, DateTime now)
        {
            // A snapshot is fresh only with a UTC-kind timestamp at most 1 s old and not in the
            // future. It also needs a positive epoch, a vehicle id and key, and non-negative
            // finite counters, with the last impact not after elapsed time.
            return value != null && value.SourceTimestampUtc.Kind == DateTimeKind.Utc && value.SourceTimestampUtc <= now &&
                (now - value.SourceTimestampUtc).TotalSeconds <= 1.0 && value.ConnectionEpoch > 0 && value.VehicleId >= 0 && !String.IsNullOrWhiteSpace(value.VehicleKey) &&
                Valid(value.ElapsedSeconds) && Valid(value.LastImpactSeconds) && Valid(value.Magnitude) && value.LastImpactSeconds <= value.ElapsedSeconds;
        }

        private static bool Valid(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value) && value >= 0;
        }

        private static bool Positive(double value)
        {
            return Valid(value) && value > 0;
        }
    }
}
