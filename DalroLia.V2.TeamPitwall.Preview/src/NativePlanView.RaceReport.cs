/*
 * Accumulates race statistics from lap, pit and traffic observations and turns them into a report
 * snapshot. ObserveLap feeds a running mean and variance of clean lap times, fuel and tyre
 * averages, and a split of laps into traffic or clear based on gaps to the leader. UpdatePosition
 * keeps the player's latest positions from fresh traffic data. Pit stops are counted through
 * ObservePit or ObservePitPassage until the first valid ObserveLmuPit call, which clears the pit
 * tallies and from then on counts each distinct source key once. Reset returns every field to its
 * start state, and Snapshot only reads.
 */
using System;
using System.Collections.Generic;
namespace DalroLia.V2.TeamPitwall.Preview {
    public sealed class NativePlanRaceReportTracker {
        #region Lap statistics

        /// <summary>
        /// A value of -1 means no lap has been seen yet, so the first positive lap number is never
        /// taken as a repeat.
        /// </summary>
        private int lastLap = -1;
        private int cleanLaps;
        private int pitStops;
        private int pitDeltaSamples;
        private int trafficLaps;
        private int clearLaps;
        private int position;
        private int classPosition;
        /// <summary>
        /// paceMean and paceM2 are the Welford running mean and sum of squared deviations over
        /// clean laps; Snapshot turns paceM2 into a sample standard deviation.
        /// </summary>
        private double paceMean;
        private double paceM2;
        /// <summary>
        /// Stays NaN until the first clean lap, so that lap always becomes the best lap.
        /// </summary>
        private double bestLap = double.NaN;
        private double fuelTotal;
        private double tyreTotal;
        private double pitDeltaTotal;
        private double trafficPaceTotal;
        private double clearPaceTotal;
        private int fuelSamples;
        private int tyreSamples;
        private bool positionKnown;
        private bool classPositionKnown;
        /// <summary>
        /// Once true, stops and deltas come only from ObserveLmuPit, and ObservePitPassage stops
        /// counting.
        /// </summary>
        private bool authoritativeLmuPits;
        /// <summary>
        /// Holds the source keys counted since the switch to LMU pits, compared ordinally, so keys
        /// that differ only by case count as separate stops.
        /// </summary>
        private readonly HashSet<string> pitSources =
            new HashSet<string>(StringComparer.Ordinal);

        private static bool Finite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public void Reset() {
            lastLap = -1;
            cleanLaps = pitStops = pitDeltaSamples = 0;
            trafficLaps = clearLaps = position = classPosition = 0;
            paceMean = paceM2 = fuelTotal = tyreTotal = 0d;
            pitDeltaTotal = trafficPaceTotal = clearPaceTotal = 0d;
            bestLap = double.NaN;
            fuelSamples = tyreSamples = 0;
            positionKnown = classPositionKnown = false;
            authoritativeLmuPits = false;
            pitSources.Clear();
        }

        public void UpdatePosition(
            NativePlanTrafficSnapshot traffic,
            double trafficAgeSeconds) {
            // Traffic data that is older than 3 seconds, or whose age is negative or non-finite,
            // is ignored, so the last known positions stay in place.
            if (traffic == null || traffic.Cars == null ||
                !Finite(trafficAgeSeconds) ||
                trafficAgeSeconds < 0d ||
                trafficAgeSeconds > 3d) return;
            NativePlanTrafficCar player = null;
            var players = 0;
            foreach (var car in traffic.Cars) {
                if (car != null && car.IsPlayer) {
                    player = car;
                    players++;
                }
            }
            // Zero or several player entries make the data ambiguous, so nothing is updated. A
            // position of 0 or less below is treated as unknown and keeps the earlier value.
            if (players != 1 || player == null) return;
            if (player.Position > 0) {
                position = player.Position;
                positionKnown = true;
            }
            if (player.ClassPosition > 0) {
                classPosition = player.ClassPosition;
                classPositionKnown = true;
            }
        }

        public void ObserveLap(
            int lap,
            bool clean,
            double lapSeconds,
            double fuelPerLap,
            double tyreWearPerLap,
            NativePlanTrafficSnapshot traffic,
            double trafficAgeSeconds) {
            // Positions are refreshed even for laps that the check below rejects.
            UpdatePosition(traffic, trafficAgeSeconds);
            // Only clean laps count, with a positive lap number that differs from the last
            // accepted one and a time from 30 to 900 seconds. A lower lap number than the last one
            // is still accepted.
            if (!clean || lap <= 0 || lap == lastLap ||
                !Finite(lapSeconds) || lapSeconds < 30d ||
                lapSeconds > 900d) return;
            lastLap = lap;
            cleanLaps++;
            // Welford update. For laps of 100 s and then 102 s, the mean goes 100 then 101 and M2
            // goes 0 then 2, so Snapshot reports sqrt(2/1) ≈ 1.41 s consistency.
            var delta = lapSeconds - paceMean;
            paceMean += delta / cleanLaps;
            paceM2 += delta * (lapSeconds - paceMean);
            if (!Finite(bestLap) || lapSeconds < bestLap) bestLap = lapSeconds;
            // Fuel and tyre readings count only when in range, so a lap can count for pace but not
            // for fuel, and their sample counts can differ from cleanLaps.
            if (Finite(fuelPerLap) && fuelPerLap >= 0d &&
                fuelPerLap <= 50d) {
                fuelTotal += fuelPerLap;
                fuelSamples++;
            }
            if (Finite(tyreWearPerLap) && tyreWearPerLap >= 0d &&
                tyreWearPerLap <= 25d) {
                tyreTotal += tyreWearPerLap;
                tyreSamples++;
            }
            // Classification uses the same 3-second freshness rule. Without fresh data the lap is
            // counted as neither traffic nor clear.
            if (traffic == null || traffic.Cars == null ||
                !Finite(trafficAgeSeconds) ||
                trafficAgeSeconds < 0d ||
                trafficAgeSeconds > 3d) return;
            NativePlanTrafficCar player = null;
            var players = 0;
            // Here the player also needs a finite, non-negative gap to the leader to be selected.
            foreach (var car in traffic.Cars) {
                if (car == null || !car.IsPlayer ||
                    !Finite(car.GapToLeaderSeconds) ||
                    car.GapToLeaderSeconds < 0d) continue;
                player = car;
                players++;
            }
            if (players != 1 || player == null) return;
            var nearest = double.PositiveInfinity;
            // Finds the smallest absolute gap difference to any other car not in the pit lane.
            // With the player at 40.0 s and others at 37.5 s and 45.0 s, nearest is 2.5 s, so the
            // lap counts as traffic.
            foreach (var car in traffic.Cars) {
                if (car != null && !car.IsPlayer && !car.InPitLane &&
                    Finite(car.GapToLeaderSeconds) &&
                    car.GapToLeaderSeconds >= 0d)
                    nearest = Math.Min(
                        nearest,
                        Math.Abs(car.GapToLeaderSeconds -
                                  player.GapToLeaderSeconds));
            }
            // If no other car qualifies, the lap is left unclassified.
            if (double.IsInfinity(nearest)) return;
            if (nearest <= 3d) {
                trafficLaps++;
                trafficPaceTotal += lapSeconds;
            } else {
                clearLaps++;
                clearPaceTotal += lapSeconds;
            }
        }

        public void ObservePit(
            double actualPitSeconds,
            double plannedPitSeconds) {
            // A negative or non-finite actual time drops the call. Otherwise the stop is counted
            // even when no delta can be taken.
            if (!Finite(actualPitSeconds) || actualPitSeconds < 0d) return;
            ObservePitPassage();
            // After LMU pits take over, the passage call above adds nothing and no delta is
            // recorded here.
            if (authoritativeLmuPits || !Finite(plannedPitSeconds) ||
                plannedPitSeconds < 0d) return;
            // A non-finite delta is skipped but the stop stays counted, which makes
            // pitDeltaSamples lower than pitStops and leaves PitDeltaKnown false in Snapshot.
            var delta = NativePlanView.CompletedPitDeltaSeconds(
                actualPitSeconds,
                plannedPitSeconds);
            if (!Finite(delta)) return;
            pitDeltaTotal += delta;
            pitDeltaSamples++;
        }

        public void ObservePitPassage() {
            if (!authoritativeLmuPits) pitStops++;
        }

        public void ObserveLmuPit(
            string sourceKey,
            double actualServiceSeconds,
            double plannedServiceSeconds,
            bool comparable) {
            // A blank key or a service time outside 5 to 900 seconds is ignored and does not
            // trigger the switch.
            if (string.IsNullOrWhiteSpace(sourceKey) ||
                !Finite(actualServiceSeconds) ||
                actualServiceSeconds < 5d ||
                actualServiceSeconds > 900d) return;
            // The first valid LMU pit discards all stops and deltas gathered earlier, so the two
            // pit sources are never mixed in one total.
            if (!authoritativeLmuPits) {
                authoritativeLmuPits = true;
                pitStops = 0;
                pitDeltaSamples = 0;
                pitDeltaTotal = 0d;
                pitSources.Clear();
            }
            // A repeated source key adds neither a stop nor a delta.
            if (!pitSources.Add(sourceKey)) return;
            pitStops++;
            // A delta is taken only when the caller marks the stop as comparable and the planned
            // time is in the same 5 to 900 second range.
            if (!comparable || !Finite(plannedServiceSeconds) ||
                plannedServiceSeconds < 5d ||
                plannedServiceSeconds > 900d) return;
            var delta = NativePlanView.CompletedPitDeltaSeconds(
                actualServiceSeconds,
                plannedServiceSeconds);
            if (!Finite(delta)) return;
            pitDeltaTotal += delta;
            pitDeltaSamples++;
        }

        #endregion

        /// <summary>
        /// Builds the report from the current totals without changing them; finished only sets
        /// Ready. A negative plannedStops is treated as 0, so 3 stops against -1 planned gives a
        /// StopDifference of 3. PitDeltaKnown needs every counted stop to have a delta.
        /// </summary>
        public NativePlanRaceReportSnapshot Snapshot(
            bool finished,
            int plannedStops,
            double scheduleDeltaSeconds) {
            var snapshot = new NativePlanRaceReportSnapshot {
                Ready = finished,
                DataKnown = cleanLaps > 0,
                CleanLaps = cleanLaps,
                PitStops = pitStops,
                PlannedStops = Math.Max(0, plannedStops),
                StopDifference = pitStops - Math.Max(0, plannedStops),
                PositionKnown = positionKnown,
                Position = position,
                ClassPositionKnown = classPositionKnown,
                ClassPosition = classPosition,
                PaceKnown = cleanLaps > 0,
                AverageLapSeconds = cleanLaps > 0 ? paceMean : double.NaN,
                BestLapSeconds = bestLap,
                ConsistencySeconds = cleanLaps > 1
                    ? Math.Sqrt(Math.Max(0d, paceM2 / (cleanLaps - 1)))
                    : double.NaN,
                FuelKnown = fuelSamples > 0,
                AverageFuelPerLap = fuelSamples > 0
                    ? fuelTotal / fuelSamples
                    : double.NaN,
                TyreKnown = tyreSamples > 0,
                AverageTyreWearPerLap = tyreSamples > 0
                    ? tyreTotal / tyreSamples
                    : double.NaN,
                PitDeltaKnown = pitDeltaSamples > 0 &&
                    pitDeltaSamples == pitStops,
                PitComparedStops = pitDeltaSamples,
                TotalPitDeltaSeconds = pitDeltaSamples > 0
                    ? pitDeltaTotal
                    : double.NaN,
                TrafficLaps = trafficLaps,
                ClearLaps = clearLaps,
                ScheduleDeltaKnown = Finite(scheduleDeltaSeconds),
                ScheduleDeltaSeconds = Finite(scheduleDeltaSeconds)
                    ? scheduleDeltaSeconds
                    : double.NaN
            };
            // Needs at least two laps of each kind. The loss is the average traffic lap minus the
            // average clear lap, times the number of traffic laps, floored at 0. Traffic laps of
            // 102 s and 104 s against clear laps of 100 s and 100 s give (103 - 100) × 2 = 6 s.
            if (trafficLaps >= 2 && clearLaps >= 2) {
                snapshot.TrafficKnown = true;
                snapshot.EstimatedTrafficLossSeconds = Math.Max(
                    0d,
                    ((trafficPaceTotal / trafficLaps) -
                     (clearPaceTotal / clearLaps)) * trafficLaps);
            }
            return snapshot;
        }
    }
}
