/*
 * Builds brake and tyre snapshots from SimHub's status data each frame, adding steering and wheel
 * flat and detached flags from the player's row of LMU native telemetry. PlayerScoring picks the
 * player's scoring row by mIsPlayer, and PlayerTelemetry matches that row's mID against the
 * telemetry rows; both read the native sample stamped with the current _frameUtc. Without SimHub
 * game data both readers return null. Without a native list of four wheels, the flat and detached
 * groups are marked absent.
 */
using System;
using System.Collections;
using DalroLia.V2.Contracts;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// Brake and tyre snapshots for the Engineer, from SimHub's game data; steering, flat and
    /// detached wheels come from LMU's native telemetry of the player's car when it is there.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        private ModuleBrakeTelemetrySnapshot ReadBrakeTelemetry()
        {
            StatusDataBase data = Data();
            if (data == null) return null;
            // The player's native telemetry row may be null; the steering value read from it is
            // checked for NaN below.
            object player = PlayerTelemetry();
            double steering = LmuOpponentFuelReader.Number(LmuOpponentFuelReader.Member(player, "mUnfilteredSteering"));
            // Brake arrives in percent and is scaled to a fraction (75 gives 0.75), clamped at 0
            // but not above. Deceleration is the negated surge acceleration, so a surge of -1.2 G
            // gives 1.2 and forward acceleration gives 0. Steering is the absolute value capped at
            // 1: -0.4 gives 0.4, 1.3 gives 1, and NaN gives 0.
            return new ModuleBrakeTelemetrySnapshot
            {
                TimestampUtc = _frameUtc,
                BrakeInput = Math.Max(0, data.Brake / 100.0),
                DecelerationG = Math.Max(0, -data.AccelerationSurge),
                SteeringMagnitude = double.IsNaN(steering) ? 0 : Math.Min(1, Math.Abs(steering)),
                AbsActive = data.ABSActive != 0,
                InPitLane = data.IsInPitLane != 0,
                BrakeFrontLeftC = data.BrakeTemperatureFrontLeft,
                BrakeFrontRightC = data.BrakeTemperatureFrontRight,
                BrakeRearLeftC = data.BrakeTemperatureRearLeft,
                BrakeRearRightC = data.BrakeTemperatureRearRight
            };
        }

        /// <summary>
        /// A group counts as present when any of its four values is above zero, since SimHub reads
        /// zero where the game gives nothing.
        /// </summary>
        private ModuleTyreTelemetrySnapshot ReadTyreTelemetry()
        {
            StatusDataBase data = Data();
            if (data == null) return null;
            // A native value that is not an IList leaves wheels null.
            IList wheels = LmuOpponentFuelReader.Member(PlayerTelemetry(), "mWheels") as IList;
            // Only a list of exactly four wheels counts, and the code maps indices 0 to 3 to front
            // left, front right, rear left and rear right. When native is false, the && below
            // short-circuits, so the list is never indexed and every flat and detached flag is
            // false.
            bool native = wheels != null && wheels.Count == 4;
            return new ModuleTyreTelemetrySnapshot
            {
                TimestampUtc = _frameUtc,
                VehicleKey = data.CarModel,
                HasTemperatures = Any(data.TyreTemperatureFrontLeft, data.TyreTemperatureFrontRight, data.TyreTemperatureRearLeft, data.TyreTemperatureRearRight),
                TemperatureUnit = "C",
                TemperatureSource = "SimHub",
                TemperatureFrontLeftC = data.TyreTemperatureFrontLeft,
                TemperatureFrontRightC = data.TyreTemperatureFrontRight,
                TemperatureRearLeftC = data.TyreTemperatureRearLeft,
                TemperatureRearRightC = data.TyreTemperatureRearRight,
                HasPressures = Any(data.TyrePressureFrontLeft, data.TyrePressureFrontRight, data.TyrePressureRearLeft, data.TyrePressureRearRight),
                PressureUnit = "PSI",
                PressureSource = "SimHub",
                PressureFrontLeft = data.TyrePressureFrontLeft,
                PressureFrontRight = data.TyrePressureFrontRight,
                PressureRearLeft = data.TyrePressureRearLeft,
                PressureRearRight = data.TyrePressureRearRight,
                HasWear = Any(data.TyreWearFrontLeft, data.TyreWearFrontRight, data.TyreWearRearLeft, data.TyreWearRearRight),
                WearSource = "SimHub",
                WearFrontLeftRaw = data.TyreWearFrontLeft,
                WearFrontRightRaw = data.TyreWearFrontRight,
                WearRearLeftRaw = data.TyreWearRearLeft,
                WearRearRightRaw = data.TyreWearRearRight,
                HasFlatSignals = native,
                FlatFrontLeft = native && Wheel(wheels[0], "mFlat"),
                FlatFrontRight = native && Wheel(wheels[1], "mFlat"),
                FlatRearLeft = native && Wheel(wheels[2], "mFlat"),
                FlatRearRight = native && Wheel(wheels[3], "mFlat"),
                HasDetachedSignals = native,
                DetachedFrontLeft = native && Wheel(wheels[0], "mDetached"),
                DetachedFrontRight = native && Wheel(wheels[1], "mDetached"),
                DetachedRearLeft = native && Wheel(wheels[2], "mDetached"),
                DetachedRearRight = native && Wheel(wheels[3], "mDetached")
            };
        }

        /// <summary>The player's row of the native scoring block (mIsPlayer), or null.</summary>
        private object PlayerScoring()
        {
            object native = _nativeSamples.Read(_frameUtc);
            IList rows = LmuOpponentFuelReader.Member(LmuOpponentFuelReader.Member(native, "scoring"), "vehScoringInfo") as IList;
            if (rows == null) return null;
            // The first row whose mIsPlayer is a boxed true wins; true.Equals gives false for null
            // or any value that is not a bool.
            foreach (object row in rows)
                if (true.Equals(LmuOpponentFuelReader.Member(row, "mIsPlayer"))) return row;
            return null;
        }

        /// <summary>The native telemetry row whose mID is the player's scoring mID, or null.</summary>
        private object PlayerTelemetry()
        {
            object player = PlayerScoring();
            if (player == null) return null;
            // Telemetry rows are matched by mID rather than by list position, and the native
            // sample is read again for the same _frameUtc; the first row with an equal ID is
            // returned.
            int id = LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(player, "mID"));
            object native = _nativeSamples.Read(_frameUtc);
            IList rows = LmuOpponentFuelReader.Member(LmuOpponentFuelReader.Member(native, "telemetry"), "telemInfo") as IList;
            if (rows == null) return null;
            foreach (object row in rows)
                if (LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(row, "mID")) == id) return row;
            return null;
        }

        private static bool Wheel(object wheel, string flag)
        {
            // Only a field holding a boxed bool true counts; a missing field or a value of another
            // type reads as false.
            return true.Equals(LmuOpponentFuelReader.Member(wheel, flag));
        }

        private static bool Any(double a, double b, double c, double d)
        {
            // Strictly above zero: all zeros or negatives mean the group is absent. For example,
            // pressures 0, 0, 0, 0 give false, while 0, 0, 0, 26.1 give true.
            return a > 0 || b > 0 || c > 0 || d > 0;
        }
    }
}
