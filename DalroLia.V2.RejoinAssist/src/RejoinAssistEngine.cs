/*
 * Turns per-tick rejoin telemetry into a show-or-hide advice with a severity of 1 (CLEAR), 2
 * (CARE) or 3 (WAIT). Observe first hides and resets when data is missing or the car is in pit
 * lane or garage. Otherwise it arms on any sample with four or more wheels off track and stays
 * active until the car is back on track and fast enough, or a maximum window runs out. While
 * active, CandidateSeverity rates the traffic behind and ApplyHysteresis smooths that rating over
 * time. The armed flag, last off-track time and displayed/pending severity carry over between
 * calls, and the caller supplies the clock on every call.
 */
using System;

namespace DalroLia.V2.RejoinAssist
{
    /// <summary>
    /// UI-neutrale, generieke verkeersinterpretatie. De engine gebruikt ALLEEN live verkeers- en
    /// oppervlaktelemetrie; er bestaan bewust geen circuit-, punt- of rondeprofielen in deze module.
    /// </summary>
    public sealed class RejoinAssistEngine
    {
        /// <summary>
        /// Release needs at least this long since the last off-track sample, on top of being back
        /// on track at release speed.
        /// </summary>
        private static readonly TimeSpan RoadReleaseDelay = TimeSpan.FromSeconds(1.5);
        /// <summary>
        /// Measured from the last off-track sample, so every new off-track sample restarts it; e.g.
        /// off track at t=0, then on track at 40 km/h, hides at t=8 s.
        /// </summary>
        private static readonly TimeSpan MaximumRejoinWindow = TimeSpan.FromSeconds(8.0);
        /// <summary>
        /// A lower severity must stay the candidate for this long before it replaces the displayed
        /// one.
        /// </summary>
        private static readonly TimeSpan DeescalationDelay = TimeSpan.FromMilliseconds(800);
        private const double ReleaseSpeedKmh = 70.0;

        /// <summary>
        /// Set only by an off-track sample and cleared only by Reset, so activation always starts
        /// from wheels leaving the track.
        /// </summary>
        private bool _armed;
        private DateTime _lastOffTrackUtc = DateTime.MinValue;
        /// <summary>
        /// Zero means nothing shown yet; otherwise it holds the current 1..3 severity.
        /// </summary>
        private int _displayedSeverity;
        private int _pendingSeverity;
        private DateTime _pendingSinceUtc = DateTime.MinValue;

        /// <summary>
        /// Every hide path calls this, so the next activation starts unarmed with no inherited
        /// severity or pending timer.
        /// </summary>
        public void Reset()
        {
            _armed = false;
            _lastOffTrackUtc = DateTime.MinValue;
            _displayedSeverity = 0;
            _pendingSeverity = 0;
            _pendingSinceUtc = DateTime.MinValue;
        }

        public RejoinAssistResult Observe(
            DalroLia.V2.Contracts.ModuleRejoinTelemetrySnapshot telemetry,
            DateTime nowUtc)
        {
            // A null or non-live snapshot reports NO_DATA, while pit lane or garage reports
            // STANDBY; both clear all state.
            if (telemetry == null || !telemetry.LiveTelemetry || telemetry.InPitLane || telemetry.InGarage)
            {
                Reset();
                return RejoinAssistResult.Hidden(
                    telemetry == null || !telemetry.LiveTelemetry ? "NO_DATA" : "STANDBY");
            }
            // Off-track detection depends on wheel surface data, and the module's health check
            // looks for this NO_SURFACE_DATA state.
            if (!telemetry.SurfaceDataAvailable)
            {
                Reset();
                return RejoinAssistResult.Hidden("NO_SURFACE_DATA");
            }

            bool offTrack = telemetry.OffTrackWheelCount >= 4;
            if (offTrack)
            {
                _armed = true;
                _lastOffTrackUtc = nowUtc;
            }
            // Not armed means no off-track sample since the last reset, so there is nothing to
            // reset here.
            if (!_armed)
            {
                return RejoinAssistResult.Hidden("STANDBY");
            }

            // This is zero on an off-track sample itself, so while the car stays off track neither
            // release condition can fire.
            TimeSpan elapsedSinceOffTrack = nowUtc - _lastOffTrackUtc;
            // Example: last off track at t=0 s, back on track at 80 km/h; at t=1.0 s it stays
            // active, at t=1.5 s it releases; below 70 km/h it stays until t=8 s.
            if ((!offTrack
                 && telemetry.PlayerSpeedKmh >= ReleaseSpeedKmh
                 && elapsedSinceOffTrack >= RoadReleaseDelay)
                || elapsedSinceOffTrack >= MaximumRejoinWindow)
            {
                Reset();
                return RejoinAssistResult.Hidden("STANDBY");
            }

            int candidate = CandidateSeverity(telemetry);
            ApplyHysteresis(candidate, nowUtc);
            int displayed = _displayedSeverity <= 0 ? candidate : _displayedSeverity;
            // Maps severity 3 or more to WAIT, 2 to CARE and anything else to CLEAR.
            string level = displayed >= 3 ? "WAIT" : displayed == 2 ? "CARE" : "CLEAR";
            string visualMessage = level;
            // The distance is appended only when it is a usable number, e.g. 118.6 becomes "WAIT
            // 119m".
            if (FiniteNonNegative(telemetry.NearestBehindDistanceMetres))
            {
                visualMessage += " " + Math.Round(telemetry.NearestBehindDistanceMetres).ToString("0") + "m";
            }

            return new RejoinAssistResult
            {
                Visible = true,
                State = "ACTIVE",
                AlertLevel = level,
                Message = visualMessage,
                Color = displayed >= 3 ? "#FFFF3B30" : displayed == 2 ? "#FFFFB020" : "#FF29D17D",
                Side = telemetry.NearestBehindAvailable ? "REAR" : "NONE",
                NearestCar = telemetry.NearestBehindName ?? string.Empty,
                OffTrackWheelCount = telemetry.OffTrackWheelCount,
                TrafficDataAvailable = telemetry.TrafficDataAvailable,
                DistanceMetres = ValueOrMinusOne(telemetry.NearestBehindDistanceMetres),
                ClosingSpeedKmh = ValueOrMinusOne(telemetry.ClosingSpeedKmh),
                TimeToArrivalSeconds = ValueOrMinusOne(telemetry.TimeToArrivalSeconds),
                Diagnostics = DecisionDiagnostics(telemetry, level)
            };
        }

        /// <summary>
        /// Picks the reason text in the same order as the fallbacks in CandidateSeverity, but it
        /// does not consult closing speed.
        /// </summary>
        private static string DecisionDiagnostics(
            DalroLia.V2.Contracts.ModuleRejoinTelemetrySnapshot telemetry, string level)
        {
            string reason;
            if (!telemetry.TrafficDataAvailable)
            {
                reason = "verkeersdata ontbreekt, veiligste advies";
            }
            else if (!telemetry.NearestBehindAvailable)
            {
                reason = "geen auto achter gedetecteerd";
            }
            else if (FiniteNonNegative(telemetry.TimeToArrivalSeconds))
            {
                reason = "tijd tot aankomst " + telemetry.TimeToArrivalSeconds.ToString("0.0") + " s";
            }
            else if (FiniteNonNegative(telemetry.NearestBehindDistanceMetres))
            {
                reason = "afstand achter " + telemetry.NearestBehindDistanceMetres.ToString("0") + " m";
            }
            else
            {
                reason = "afstand onbekend, veiligste advies";
            }

            return "advies=" + level + "; reden=" + reason
                + "; circuit=" + (string.IsNullOrWhiteSpace(telemetry.TrackIdentifier) ? "onbekend" : telemetry.TrackIdentifier)
                + "; profiel=" + (string.IsNullOrWhiteSpace(telemetry.TrackProfileSource) ? "geen" : telemetry.TrackProfileSource)
                + "; bron=generieke live verkeersdata";
        }

        /// <summary>
        /// Checks run in priority order and the first match wins, so the result is always 1..3: no
        /// traffic data gives 3, no car behind or a closing speed under 3.6 km/h gives 1, then time
        /// to arrival (up to 4.5 s gives 3, up to 9 s gives 2), then distance (up to 120 m gives 3,
        /// up to 280 m gives 2). Example: time to arrival 6.2 s gives 2 whatever the distance.
        /// </summary>
        private static int CandidateSeverity(
            DalroLia.V2.Contracts.ModuleRejoinTelemetrySnapshot telemetry)
        {
            if (!telemetry.TrafficDataAvailable)
            {
                return 3;
            }
            if (!telemetry.NearestBehindAvailable)
            {
                return 1;
            }
            if (FiniteNonNegative(telemetry.ClosingSpeedKmh)
                && telemetry.ClosingSpeedKmh < 3.6)
            {
                return 1;
            }
            if (FiniteNonNegative(telemetry.TimeToArrivalSeconds))
            {
                if (telemetry.TimeToArrivalSeconds <= 4.5)
                {
                    return 3;
                }
                if (telemetry.TimeToArrivalSeconds <= 9.0)
                {
                    return 2;
                }
                return 1;
            }
            if (FiniteNonNegative(telemetry.NearestBehindDistanceMetres))
            {
                if (telemetry.NearestBehindDistanceMetres <= 120.0)
                {
                    return 3;
                }
                if (telemetry.NearestBehindDistanceMetres <= 280.0)
                {
                    return 2;
                }
                return 1;
            }
            return 3; // Beschikbaar maar incompleet verkeersdata: veiliger getimede WAIT-melding.
        }

        /// <summary>
        /// Increases and the first rating apply at once, while a decrease waits. Example: displayed
        /// 3, candidate 1 at t=0 s starts pending, at t=0.5 s nothing changes, at t=0.8 s it shows
        /// 1.
        /// </summary>
        private void ApplyHysteresis(int candidate, DateTime nowUtc)
        {
            if (_displayedSeverity <= 0 || candidate > _displayedSeverity)
            {
                _displayedSeverity = candidate;
                _pendingSeverity = 0;
                _pendingSinceUtc = DateTime.MinValue;
                return;
            }
            if (candidate == _displayedSeverity)
            {
                _pendingSeverity = 0;
                _pendingSinceUtc = DateTime.MinValue;
                return;
            }
            // A different lower candidate restarts the timer, so a sequence 1 then 2 within 800 ms
            // delays any decrease.
            if (_pendingSeverity != candidate)
            {
                _pendingSeverity = candidate;
                _pendingSinceUtc = nowUtc;
                return;
            }
            if (nowUtc - _pendingSinceUtc >= DeescalationDelay)
            {
                _displayedSeverity = candidate;
                _pendingSeverity = 0;
                _pendingSinceUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// NaN, infinity and negative values all count as unknown for every reading.
        /// </summary>
        private static bool FiniteNonNegative(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
        }

        private static double ValueOrMinusOne(double value)
        {
            return FiniteNonNegative(value) ? value : -1.0;
        }
    }
}
