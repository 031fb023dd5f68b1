/*
 * Holds one vehicle's impact reading from telemetry as an immutable value. All fields are set once
 * in the constructor and have private setters, so a snapshot cannot change after it is built. It
 * can be passed along or compared without copying.
 */
using System;

namespace DalroLia.V2.Contracts
{
    /// <summary>Vehicle impact state captured from telemetry.</summary>
    public sealed class ModuleImpactTelemetrySnapshot
    {
        public ModuleImpactTelemetrySnapshot(DateTime sourceTimestampUtc, long connectionEpoch, int vehicleId,
            double elapsedSeconds, double lastImpactSeconds, double magnitude, string vehicleKey = "")
        {
            SourceTimestampUtc = sourceTimestampUtc; ConnectionEpoch = connectionEpoch; VehicleId = vehicleId;
            ElapsedSeconds = elapsedSeconds; LastImpactSeconds = lastImpactSeconds; Magnitude = magnitude;
            // A null key is stored as an empty string, so VehicleKey is never null.
            VehicleKey = vehicleKey ?? string.Empty;
        }
        public DateTime SourceTimestampUtc { get; private set; }
        public long ConnectionEpoch { get; private set; }
        public int VehicleId { get; private set; }
        public string VehicleKey { get; private set; }
        public double ElapsedSeconds { get; private set; }
        public double LastImpactSeconds { get; private set; }
        public double Magnitude { get; private set; }
    }
}
