/*
 * Keeps the last finalized debrief in a single JSON file in the module's data directory. Load
 * validates size and schema and returns an empty snapshot on any problem, while Save rejects
 * sessions without laps and writes through a temporary file. Both directions pass through
 * Sanitize, which keeps at most 500 in-range laps and clamps or blanks numbers that fall outside
 * fixed ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief
{
    internal sealed class DebriefStore
    {
        /// <summary>
        /// UTF-8 without a byte-order mark.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string _file;
        /// <summary>
        /// The serializer limit matches the 262144 file-size cap in Load and the payload cap in
        /// Save.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 262144 };
        public DebriefStore(string dataDirectory)
        {
            // A blank directory leaves _file empty, which makes Load return an empty snapshot and
            // Save do nothing.
            _file = string.IsNullOrWhiteSpace(dataDirectory) ? string.Empty : Path.Combine(dataDirectory, "last-session.json");
        }

        public ModuleDebriefSnapshot Load()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_file) || !File.Exists(_file) || new FileInfo(_file).Length > 262144L) return Empty();
                var persisted = _json.Deserialize<PersistedDebrief>(File.ReadAllText(_file, Utf8));
                // Any schema version other than 1 is treated as no saved session.
                if (persisted == null || persisted.SchemaVersion != 1) return Empty();
                return Sanitize(persisted.Snapshot);
            }
            catch { return Empty(); }
        }

        public void Save(ModuleDebriefSnapshot snapshot)
        {
            if (string.IsNullOrWhiteSpace(_file) || snapshot == null || !snapshot.HasSession) return;
            var directory = Path.GetDirectoryName(_file);
            Directory.CreateDirectory(directory);
            var temporary = _file + ".tmp";
            var payload = _json.Serialize(new PersistedDebrief { SchemaVersion = 1, Snapshot = Sanitize(snapshot) });
            // The check counts characters, not encoded bytes, and the exception reaches the
            // caller's error log.
            if (payload.Length > 262144) throw new InvalidOperationException("Debrief is te groot.");
            // Writing the temporary file first means a failed write leaves the existing file
            // untouched; the copy then overwrites it.
            File.WriteAllText(temporary, payload, Utf8);
            File.Copy(temporary, _file, true);
            File.Delete(temporary);
        }

        private static ModuleDebriefSnapshot Sanitize(ModuleDebriefSnapshot value)
        {
            if (value == null) return Empty();
            var laps = new List<ModuleDebriefLap>();
            var source = value.Laps ?? new List<ModuleDebriefLap>();
            // Only the newest 500 laps are kept: with 520 laps, indices 20 through 519 remain.
            var start = Math.Max(0, source.Count - 500);
            for (var i = start; i < source.Count; i++)
            {
                // Laps with a null entry, a lap number outside 0 to 100000, or a lap time outside
                // 20 to 1800 s are dropped.
                var lap = source[i]; if (lap == null || lap.LapNumber < 0 || lap.LapNumber > 100000 || !DebriefSessionBuilder.Finite(lap.LapSeconds) || lap.LapSeconds < 20 || lap.LapSeconds > 1800) continue;
                laps.Add(new ModuleDebriefLap { LapNumber = lap.LapNumber, LapSeconds = lap.LapSeconds, FuelUsedLitres = SafeNumber(lap.FuelUsedLitres, 0, 250), VirtualEnergyUsedPercent = SafeNumber(lap.VirtualEnergyUsedPercent, 0, 100), PitAffected = lap.PitAffected });
            }
            // CompletedLaps is recounted from the kept laps and CleanLaps is clamped to that
            // count; HasSession becomes false when no lap survives.
            return new ModuleDebriefSnapshot { HasSession = value.HasSession && laps.Count > 0, IsLive = false, SessionType = SafeText(value.SessionType, "SESSION"), VehicleKey = SafeText(value.VehicleKey, "ONBEKENDE AUTO"), StartedUtc = value.StartedUtc, UpdatedUtc = value.UpdatedUtc, CompletedLaps = laps.Count, CleanLaps = Math.Max(0, Math.Min(laps.Count, value.CleanLaps)), PitStops = Math.Max(0, Math.Min(100, value.PitStops)), BestLapSeconds = SafeNumber(value.BestLapSeconds, 20, 1800), ConsistencySeconds = SafeNumber(value.ConsistencySeconds, 0, 120), AverageFuelPerLap = SafeNumber(value.AverageFuelPerLap, 0, 250), AverageVirtualEnergyPerLap = SafeNumber(value.AverageVirtualEnergyPerLap, 0, 100), EngineerTip = SafeText(value.EngineerTip, "Rijd een nieuwe sessie voor een actueel advies."), Laps = laps };
        }

        private static double SafeNumber(double value, double minimum, double maximum) { return DebriefSessionBuilder.Finite(value) && value >= minimum && value <= maximum ? value : double.NaN; }
        /// <summary>
        /// Allows up to 160 characters, so the longer tip texts are not cut.
        /// </summary>
        private static string SafeText(string value, string fallback) { value = (value ?? string.Empty).Trim(); if (value.Length == 0) return fallback; return value.Length <= 160 ? value : value.Substring(0, 160); }
        /// <summary>
        /// Returned for every missing or rejected file; HasSession stays false and the numbers are
        /// NaN.
        /// </summary>
        private static ModuleDebriefSnapshot Empty() { return new ModuleDebriefSnapshot { SessionType = "GEEN SESSIE", VehicleKey = "--", BestLapSeconds = double.NaN, ConsistencySeconds = double.NaN, AverageFuelPerLap = double.NaN, AverageVirtualEnergyPerLap = double.NaN, EngineerTip = "Rijd een sessie om DalroLia Debrief op te bouwen.", Laps = new List<ModuleDebriefLap>() }; }
        private sealed class PersistedDebrief { public int SchemaVersion { get; set; } public ModuleDebriefSnapshot Snapshot { get; set; } }
    }
}
