/*
 * Mutable data holders with public getters and setters and no logic or validation. The telemetry
 * snapshot nests a track profile plus lists of diagnostic values and plain strings. The track
 * profile in turn nests lists of zones and per-class fuel references. Nullable members can stay
 * null to mean no value, while plain ints, doubles and bools fall back to their defaults when
 * never set.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleContentTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }

        public bool Connected { get; set; }

        /// <summary>
        /// A plain long, so an unset epoch reads as 0.
        /// </summary>
        public long ConnectionEpoch { get; set; }

        public string ConnectionReason { get; set; }

        public string TrackIdentifier { get; set; }

        public string RawTrackIdentifier { get; set; }

        public string TrackDisplayName { get; set; }

        public string RawTrackName { get; set; }

        public string LayoutIdentifier { get; set; }

        public string RawLayoutName { get; set; }

        /// <summary>
        /// Nullable, so a missing length stays null instead of reading as 0; TrackLengthSource is a
        /// separate string that nothing here keeps in step with it.
        /// </summary>
        public double? TrackLengthMetres { get; set; }

        public string TrackLengthSource { get; set; }

        /// <summary>
        /// Both sector values are nullable ints; nothing here checks that CurrentSector falls
        /// within SectorCount.
        /// </summary>
        public int? SectorCount { get; set; }

        public int? CurrentSector { get; set; }

        public double? LapDistancePercent { get; set; }

        public string VehicleIdentifier { get; set; }

        public string RawVehicleIdentifier { get; set; }

        public string VehicleIdentitySource { get; set; }

        public string VehicleClass { get; set; }

        public string PlayerName { get; set; }

        public string SessionType { get; set; }

        public string SessionIdentifier { get; set; }

        public string ServerIdentifier { get; set; }

        /// <summary>
        /// These counts are plain ints with no nullable form, so an unset count reads as 0 and
        /// cannot be told apart from a real zero.
        /// </summary>
        public int OpponentFuelKnownCars { get; set; }

        public int OpponentFuelTotalCars { get; set; }

        public int NativeFuelCars { get; set; }

        public string NativeFuelStatus { get; set; }

        /// <summary>
        /// No initializer, so this stays null until assigned.
        /// </summary>
        public ModuleTrackProfileSnapshot TrackProfile { get; set; }

        /// <summary>
        /// Neither list is created here; both are null until assigned, so readers must check for
        /// null before enumerating.
        /// </summary>
        public IList<ModuleDiagnosticValue> RawValues { get; set; }

        public IList<string> UnknownValues { get; set; }
    }

    public sealed class ModuleDiagnosticValue
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Source { get; set; }

        /// <summary>
        /// A separate flag; nothing here ties it to whether Value is null or empty.
        /// </summary>
        public bool Available { get; set; }
    }

    public sealed class ModuleTrackProfileSnapshot
    {
        public string Identifier { get; set; }

        public string DisplayName { get; set; }

        public string LayoutIdentifier { get; set; }

        /// <summary>
        /// Nullable like the telemetry snapshot's length; nothing copies values between the two.
        /// </summary>
        public double? LengthMetres { get; set; }

        public double? PitLaneLossSeconds { get; set; }

        public int? SectorCount { get; set; }

        public bool? MultiClassSuitable { get; set; }

        public bool? EnduranceSuitable { get; set; }

        public string Notes { get; set; }

        public string Source { get; set; }

        public IList<ModuleTrackZone> BrakeZones { get; set; }

        public IList<ModuleTrackZone> RejoinRiskZones { get; set; }

        public IList<ModuleTrackZone> LiftAndCoastZones { get; set; }

        public IList<ModuleTrackFuelReference> FuelReferences { get; set; }
    }

    public sealed class ModuleTrackZone
    {
        public string Name { get; set; }

        /// <summary>
        /// Plain doubles with no checks, so nothing here enforces a range or that StartPercent is
        /// below EndPercent.
        /// </summary>
        public double StartPercent { get; set; }

        public double EndPercent { get; set; }

        public string Notes { get; set; }
    }

    public sealed class ModuleTrackFuelReference
    {
        public string VehicleClass { get; set; }

        /// <summary>
        /// Non-nullable, so an unset reference reads as 0 litres per lap.
        /// </summary>
        public double LitresPerLap { get; set; }

        public string Notes { get; set; }
    }
}
