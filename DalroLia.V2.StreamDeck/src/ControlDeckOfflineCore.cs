/*
 * Turns a raw race status input into the Control Deck field model. Fuel, remaining-lap and brake
 * readings are range-checked and become null when missing, non-finite or out of range. Checked
 * fuel values are combined into laps of fuel, fuel needed and fuel margin. Everything, with the
 * other inputs copied as-is, goes into a ControlDeckSafeStatusSnapshot that
 * ControlDeckOfflineStatusModel.Build formats into string fields. Lap times, session time and
 * box-in laps are not checked here because Build filters them by range itself.
 */
using System;

namespace DalroLia.V2.StreamDeck
{
    /// <summary>
    /// Unvalidated inputs; a null member means the reading is missing and its field, and any field
    /// derived from it, will be absent from the result.
    /// </summary>
    public sealed class ControlDeckCoreStatusInput
    {
        public DateTime CapturedUtc { get; set; }
        public bool? InPitLane { get; set; }
        public double? FuelLitres { get; set; }
        public double? FuelPerLapLitres { get; set; }
        public int? CurrentLap { get; set; }
        public double? RemainingRaceLaps { get; set; }
        public double? LastLapSeconds { get; set; }
        public double? BestLapSeconds { get; set; }
        public double? BrakeFrontLeftC { get; set; }
        public double? BrakeFrontRightC { get; set; }
        public double? BrakeRearLeftC { get; set; }
        public double? BrakeRearRightC { get; set; }
        public double? SessionTimeLeftSeconds { get; set; }
        public double? EngineerBoxInLaps { get; set; }
        public ControlDeckFinishCheck EngineerFinishCheck { get; set; }
        public ControlDeckPitWindow EngineerPitWindow { get; set; }
    }

    /// <summary>Pure mapper from the Core v2 race status input to the safe Control Deck model. No iRacing, file, COM, SDK, network or UI dependency.</summary>
    public sealed class ControlDeckOfflineCoreMapper
    {
        /// <summary>
        /// Build uses no instance state, so one model is reused for every Map call.
        /// </summary>
        private readonly ControlDeckOfflineStatusModel _model = new ControlDeckOfflineStatusModel();

        /// <summary>
        /// Worked example: 30 L fuel, 2.5 L per lap and 10 remaining laps give FuelLaps 12,
        /// FuelNeeded 25 and FuelMargin 5; with 20 L the margin is -5, a shortfall.
        /// </summary>
        public ControlDeckStatusModelResult Map(ControlDeckCoreStatusInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            double? fuelLitres = ValidNumber(input.FuelLitres, 0, 500);
            // The 0.001 minimum turns a zero or negative burn rate into null, so the division
            // below never divides by zero and all three derived values stay null.
            double? fuelPerLap = ValidNumber(input.FuelPerLapLitres, 0.001, 100);
            double? remainingLaps = ValidNumber(input.RemainingRaceLaps, 0, 100000);
            // Each derived value stays null unless every input it depends on passed validation.
            double? fuelLaps = null;
            double? fuelNeeded = null;
            double? fuelMargin = null;
            if (fuelLitres.HasValue && fuelPerLap.HasValue) fuelLaps = fuelLitres.Value / fuelPerLap.Value;
            if (remainingLaps.HasValue && fuelPerLap.HasValue) fuelNeeded = remainingLaps.Value * fuelPerLap.Value;
            if (fuelLitres.HasValue && fuelNeeded.HasValue) fuelMargin = fuelLitres.Value - fuelNeeded.Value;

            var snapshot = new ControlDeckSafeStatusSnapshot();
            snapshot.CapturedUtc = input.CapturedUtc;
            snapshot.InPitLane = input.InPitLane;
            snapshot.FuelLaps = fuelLaps;
            snapshot.CurrentLap = input.CurrentLap;
            snapshot.RemainingLaps = remainingLaps;
            snapshot.LastLapSeconds = input.LastLapSeconds;
            snapshot.BestLapSeconds = input.BestLapSeconds;
            snapshot.BrakeTemperatureC = AverageBrakes(input);
            snapshot.FuelUseLitresPerLap = fuelPerLap;
            snapshot.FuelNeededLitres = fuelNeeded;
            snapshot.FuelMarginLitres = fuelMargin;
            snapshot.BoxInLaps = input.EngineerBoxInLaps;
            snapshot.SessionTimeLeftSeconds = input.SessionTimeLeftSeconds;
            snapshot.FinishCheck = input.EngineerFinishCheck;
            snapshot.PitWindow = input.EngineerPitWindow;
            // Build throws unless input.CapturedUtc is a non-default DateTime with Kind Utc, so
            // callers must set it that way.
            return _model.Build(snapshot);
        }

        /// <summary>
        /// Averages the four corners only when all four are valid; one missing or out-of-range
        /// corner makes the whole value null. Example: 400, 420, 300 and 310 give 1430 / 4 = 357.5.
        /// </summary>
        private static double? AverageBrakes(ControlDeckCoreStatusInput input)
        {
            double? frontLeft = ValidNumber(input.BrakeFrontLeftC, 0, 2000);
            double? frontRight = ValidNumber(input.BrakeFrontRightC, 0, 2000);
            double? rearLeft = ValidNumber(input.BrakeRearLeftC, 0, 2000);
            double? rearRight = ValidNumber(input.BrakeRearRightC, 0, 2000);
            if (frontLeft.HasValue && frontRight.HasValue && rearLeft.HasValue && rearRight.HasValue) return (frontLeft.Value + frontRight.Value + rearLeft.Value + rearRight.Value) / 4.0;
            return null;
        }

        /// <summary>
        /// Bounds are inclusive; a null value, NaN, infinity or anything outside [minimum, maximum]
        /// returns null.
        /// </summary>
        private static double? ValidNumber(double? value, double minimum, double maximum)
        {
            if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= minimum && value.Value <= maximum) return value.Value;
            return null;
        }
    }
}
