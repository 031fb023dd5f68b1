/*
 * Keeps a running total of seat time for each driver in one race session and stores it in a JSON
 * file with a backup copy, then serves the totals as named property values. The tracker loads its
 * document when constructed. Each Observe call credits the short time since the previous call to
 * the verified driver, and resets the document when the session changes or the race clock or lap
 * count jumps backwards. Snapshot merges the stored records with any roster given to SetRoster,
 * and GetValue derives remaining time, percentage and status from that snapshot. The file also
 * holds result shapes, name normalization, a lap-safety flag and a fuel-per-lap estimator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Result holder whose defaults describe the state where no margin is known yet: not known,
    /// score zero, and placeholder text.
    /// </summary>
    public sealed class NativePlanDecisionMarginResult
    {
        public bool Known;
        public bool ActionRequired;
        public bool Urgent;
        public int Score;
        public string Level = "ONBEKEND";
        public string Reason = "WORDT INGEMETEN";
        public string Message = "BESLISMARGE WORDT INGEMETEN";
    }

    /// <summary>
    /// One row of a driver-time snapshot. A roster name with no stored record gets zero seconds and
    /// zero stints.
    /// </summary>
    public sealed class NativePlanDriverTimeEntry
    {
        public string Name;
        public double DrivenSeconds;
        public int Stints;
        public bool Active;
    }

    /// <summary>
    /// RequiredSeconds stays NaN unless a positive required time is known, so consumers must check
    /// RuleKnown before using it.
    /// </summary>
    public sealed class NativePlanDriverTimeSnapshot
    {
        public bool DataKnown;
        public bool RuleKnown;
        public double RequiredSeconds = double.NaN;
        public string RequiredSource = "LMU REGEL NIET BESCHIKBAAR";
        public string ActiveName = string.Empty;
        public NativePlanDriverTimeEntry[] Drivers = new NativePlanDriverTimeEntry[0];
    }

    internal static class NativePlanIdentity
    {
        /// <summary>
        /// Returns the trimmed text, or null when the input is blank. A trailing underscore
        /// followed by 1 to 6 digits is removed: "Car_12" becomes "Car", while "Car_1234567" (seven
        /// digits), "_12" (the underscore must not be first) and "Car_" stay unchanged.
        /// </summary>
        internal static string Vehicle(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return null;
            string text = value.Trim();
            int separator = text.LastIndexOf('_');
            if (separator > 0 && separator + 1 < text.Length)
            {
                bool allDigits = true;
                for (int index = separator + 1; index < text.Length; index++)
                    if (!Char.IsDigit(text[index])) { allDigits = false; break; }
                if (allDigits && text.Length - separator - 1 <= 6) text = text.Substring(0, separator).TrimEnd();
            }
            return text;
        }
        /// <summary>
        /// Session keys use the same suffix stripping, so "Race_3" and "Race_04" compare as the
        /// same session.
        /// </summary>
        internal static string Session(string value) { return Vehicle(value); }
        /// <summary>
        /// True only with live telemetry and when both names are non-blank and equal, ignoring case
        /// and surrounding spaces.
        /// </summary>
        internal static bool IsLocalDriver(string memberName, string activeDriver, bool liveTelemetry)
        {
            return liveTelemetry
                && !String.IsNullOrWhiteSpace(memberName)
                && !String.IsNullOrWhiteSpace(activeDriver)
                && String.Equals(memberName.Trim(), activeDriver.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class NativePlanDriverTimeTracker
    {
        private const string FileName = "driver-time-memory.json";
        private const int MaximumFileBytes = 256 * 1024;
        private const int MaximumDrivers = 16;
        /// <summary>
        /// Any gap between two observations longer than this is not credited, so pauses or stalled
        /// telemetry add no time.
        /// </summary>
        private const double MaximumStepSeconds = 3.0;
        private readonly string file;
        private readonly string backup;
        /// <summary>
        /// The serializer's length limit matches the file size limit, so an oversized document
        /// cannot be parsed or written.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 8 };
        /// <summary>
        /// Once SetRoster has run, rosterKnown is true and Snapshot lists these names in roster
        /// order instead of the stored records.
        /// </summary>
        private readonly List<string> rosterNames = new List<string>();
        /// <summary>
        /// MinValue means there is no baseline, so the next accepted observation credits zero
        /// seconds and only sets the baseline.
        /// </summary>
        private DateTime lastObservationUtc = DateTime.MinValue;
        private DateTime lastSaveUtc = DateTime.MinValue;
        private bool rosterKnown;
        private DriverTimeDocument document;
        /// <summary>
        /// The pit state from the previous call. Time is credited only when both this call and the
        /// previous one were out of the pit lane.
        /// </summary>
        private bool previousInPit;

        /// <summary>
        /// Persisted shape of the file. The property names become the JSON keys, so renaming one
        /// breaks reading of existing files.
        /// </summary>
        private sealed class DriverTimeDocument
        {
            public int SchemaVersion { get; set; }
            public string SessionKey { get; set; }
            public string ActiveName { get; set; }
            public string LastDriver { get; set; }
            public double LastRaceTimeLeftSeconds { get; set; }
            public int LastLap { get; set; }
            public double RequiredSeconds { get; set; }
            public string RequiredSource { get; set; }
            public long UpdatedUtcTicks { get; set; }
            public List<DriverTimeRecord> Drivers { get; set; }
        }

        private sealed class DriverTimeRecord
        {
            public string Name { get; set; }
            public double DrivenSeconds { get; set; }
            public int Stints { get; set; }
        }

        /// <summary>
        /// Throws ArgumentException for a blank directory, and InvalidDataException if the resolved
        /// file or backup path falls outside that directory. Loading tries the main file, then the
        /// backup, then a fresh document, and Sanitize runs on whichever is used.
        /// </summary>
        public NativePlanDriverTimeTracker(string configurationDirectory)
        {
            if (String.IsNullOrWhiteSpace(configurationDirectory))
                throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.", "configurationDirectory");
            string root = Path.GetFullPath(configurationDirectory);
            string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            file = Path.GetFullPath(Path.Combine(root, FileName));
            backup = Path.GetFullPath(Path.Combine(root, FileName + ".bak"));
            if (!file.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                || !backup.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Coureursgeheugenpad is onveilig.");
            document = Read(file) ?? Read(backup) ?? NewDocument(null);
            Sanitize(document);
        }

        /// <summary>
        /// Call this repeatedly with the verified driver. Seat time grows only by the wall-clock
        /// difference between consecutive accepted calls.
        /// </summary>
        public void Observe(string sessionKey, bool raceSession, bool telemetryFresh, string verifiedDriver,
            double raceTimeLeftSeconds, int currentLap, bool inPitLane, double manualRequiredMinutes, DateTime nowUtc)
        {
            // MinValue means use the current UTC clock.
            if (nowUtc == DateTime.MinValue) nowUtc = DateTime.UtcNow;
            string key = SafeText(NativePlanIdentity.Session(sessionKey), 256);
            string driver = SafeText(verifiedDriver, 80);
            // Accepts a manual requirement in (0, 1440] minutes, so 45 gives 2700 seconds. Any
            // other value becomes -1, which means no rule.
            double manualRequiredSeconds = Finite(manualRequiredMinutes) && manualRequiredMinutes > 0.0
                && manualRequiredMinutes <= 1440.0 ? manualRequiredMinutes * 60.0 : -1.0;
            // Outside a usable race, the baseline is cleared so the gap is never credited. The
            // required rule is still refreshed, but nothing is saved.
            if (!raceSession || !telemetryFresh || key == null || driver == null)
            {
                lastObservationUtc = DateTime.MinValue;
                previousInPit = inPitLane;
                document.ActiveName = string.Empty;
                document.RequiredSeconds = manualRequiredSeconds;
                document.RequiredSource = manualRequiredSeconds > 0.0 ? "HANDMATIG" : "LMU REGEL NIET BESCHIKBAAR";
                return;
            }
            // Session keys are compared after the same suffix normalization, ignoring case.
            bool keyChanged = !String.Equals(NativePlanIdentity.Session(document.SessionKey), key, StringComparison.OrdinalIgnoreCase);
            // A document not updated for more than 36 hours is treated as stale and reset.
            bool expired = document.UpdatedUtcTicks > 0
                && nowUtc.Ticks - document.UpdatedUtcTicks > TimeSpan.FromHours(36.0).Ticks;
            bool reset = keyChanged || expired;
            // A race clock that rises more than 90 s means a new race. For example, with 1200 s
            // stored, a reading of 1300 resets and 1250 does not. A stored value of -1 disables
            // this check.
            if (!reset && Finite(raceTimeLeftSeconds) && document.LastRaceTimeLeftSeconds >= 0.0
                && raceTimeLeftSeconds > document.LastRaceTimeLeftSeconds + 90.0) reset = true;
            // The lap must drop by at least two to reset. With LastLap 10, a reading of 8 resets
            // (9 < 10) but 9 does not, which tolerates a one-lap jitter.
            if (!reset && currentLap >= 0 && document.LastLap > 1 && currentLap + 1 < document.LastLap) reset = true;
            if (reset)
            {
                // A reset drops every stored driver record. LastDriver becomes null, so the next
                // driver counts as a new stint.
                document = NewDocument(key);
                lastObservationUtc = DateTime.MinValue;
                previousInPit = inPitLane;
            }
            // When the list already holds 16 records, FindOrAdd returns a record that is not
            // stored, so time credited to it is lost.
            DriverTimeRecord active = FindOrAdd(driver);
            bool continuedDriver = String.Equals(document.LastDriver, driver, StringComparison.OrdinalIgnoreCase);
            double elapsed = lastObservationUtc == DateTime.MinValue ? 0.0 : (nowUtc - lastObservationUtc).TotalSeconds;
            // Time is added only for the same driver as the previous call, outside the pits both
            // times, with a step between 0 and 3 s. The total is capped at 604800 s (7 days).
            if (continuedDriver && !previousInPit && !inPitLane && elapsed > 0.0 && elapsed <= MaximumStepSeconds)
                active.DrivenSeconds = Math.Min(604800.0, active.DrivenSeconds + elapsed);
            // A driver change, or the first driver after a reset, adds a stint. No time is
            // credited on that call.
            if (!continuedDriver) active.Stints = Math.Min(1000, active.Stints + 1);
            document.SessionKey = key;
            document.ActiveName = driver;
            document.LastDriver = driver;
            // -1 marks an unknown race clock, which turns off the clock-rise reset on the next
            // call.
            document.LastRaceTimeLeftSeconds = Finite(raceTimeLeftSeconds) ? raceTimeLeftSeconds : -1.0;
            if (currentLap >= 0) document.LastLap = currentLap;
            document.RequiredSeconds = manualRequiredSeconds;
            document.RequiredSource = manualRequiredSeconds > 0.0 ? "HANDMATIG" : "LMU REGEL NIET BESCHIKBAAR";
            document.UpdatedUtcTicks = nowUtc.Ticks;
            lastObservationUtc = nowUtc;
            previousInPit = inPitLane;
            // Writes are throttled to at most once per 5 s, except the first save and any driver
            // change, which are written right away.
            if (lastSaveUtc == DateTime.MinValue || (nowUtc - lastSaveUtc).TotalSeconds >= 5.0 || !continuedDriver)
            {
                Save();
                lastSaveUtc = nowUtc;
            }
        }

        /// <summary>
        /// Builds a new list on every call. DataKnown needs a session key and at least one entry.
        /// </summary>
        public NativePlanDriverTimeSnapshot Snapshot()
        {
            var result = new List<NativePlanDriverTimeEntry>();
            if (rosterKnown)
            {
                foreach (string name in rosterNames)
                {
                    DriverTimeRecord stored = null;
                    if (document.Drivers != null)
                        foreach (DriverTimeRecord record in document.Drivers)
                            if (record != null && String.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))
                            { stored = record; break; }
                    result.Add(new NativePlanDriverTimeEntry {
                        Name = name,
                        DrivenSeconds = stored == null ? 0.0 : stored.DrivenSeconds,
                        Stints = stored == null ? 0 : stored.Stints,
                        Active = String.Equals(name, document.ActiveName, StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            else if (document.Drivers != null)
            {
                foreach (DriverTimeRecord stored in document.Drivers)
                {
                    if (stored == null) continue;
                    result.Add(new NativePlanDriverTimeEntry {
                        Name = stored.Name,
                        DrivenSeconds = stored.DrivenSeconds,
                        Stints = stored.Stints,
                        Active = String.Equals(stored.Name, document.ActiveName, StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            // ActiveName stays empty when the active driver is not in the listed entries, for
            // example when a known roster leaves that driver out.
            string activeName = string.Empty;
            foreach (NativePlanDriverTimeEntry driver in result)
                if (driver.Active) { activeName = driver.Name; break; }
            bool ruleKnown = Finite(document.RequiredSeconds) && document.RequiredSeconds > 0.0;
            return new NativePlanDriverTimeSnapshot {
                DataKnown = !String.IsNullOrWhiteSpace(document.SessionKey) && result.Count > 0,
                RuleKnown = ruleKnown,
                RequiredSeconds = ruleKnown ? document.RequiredSeconds : double.NaN,
                RequiredSource = document.RequiredSource ?? "LMU REGEL NIET BESCHIKBAAR",
                ActiveName = activeName,
                Drivers = result.ToArray()
            };
        }

        /// <summary>
        /// Replaces the roster and marks it known even for null input, which makes Snapshot return
        /// no drivers. Names are checked with SafeText, duplicates are dropped ignoring case, and
        /// the list stops at 16. Empty records are added for new names while there is room, and the
        /// file is saved only if any were added.
        /// </summary>
        public void SetRoster(IList<string> drivers)
        {
            rosterNames.Clear();
            rosterKnown = true;
            if (drivers == null) return;
            bool changed = false;
            foreach (string raw in drivers)
            {
                string name = SafeText(raw, 80);
                if (name == null) continue;
                bool duplicate = false;
                foreach (string existing in rosterNames)
                    if (String.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) { duplicate = true; break; }
                if (duplicate) continue;
                rosterNames.Add(name);
                bool stored = false;
                if (document.Drivers != null)
                    foreach (DriverTimeRecord record in document.Drivers)
                        if (record != null && String.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))
                        { stored = true; break; }
                if (!stored && document.Drivers.Count < MaximumDrivers)
                {
                    document.Drivers.Add(new DriverTimeRecord { Name = name });
                    changed = true;
                }
                if (rosterNames.Count >= MaximumDrivers) break;
            }
            if (changed) Save();
        }

        /// <summary>
        /// Takes a fresh snapshot on each call, so reading several properties gives values computed
        /// separately.
        /// </summary>
        public object GetValue(string propertyName)
        {
            NativePlanDriverTimeSnapshot snapshot = Snapshot();
            // Returns NaN when no positive required time is known.
            if (propertyName == "DalroLia.Team.DriverShareRequiredSeconds")
                return snapshot.RuleKnown ? (object)snapshot.RequiredSeconds : double.NaN;
            if (propertyName == "DalroLia.Team.DriverShareRequiredSource")
                return snapshot.RequiredSource;
            if (propertyName == "DalroLia.Team.DriverShareCount")
                return snapshot.Drivers.Length;
            if (propertyName == "DalroLia.Team.DriverShareActiveName")
                return snapshot.ActiveName;
            // Per-driver names take the form "DalroLia.Team.DriverShareNN.Field" with a two-digit
            // number from 01 to 06. For example, "DalroLia.Team.DriverShare03.Percent" gives
            // driver 3 and field "Percent".
            if (String.IsNullOrEmpty(propertyName) || !propertyName.StartsWith("DalroLia.Team.DriverShare", StringComparison.Ordinal)
                || propertyName.Length <= "DalroLia.Team.DriverShare".Length + 3) return null;
            // NumberStyles.None rejects signs and spaces in the two digits. The number indexes the
            // snapshot's order, which is the roster order when a roster is set, so
            // "DriverShare07.Name" returns null.
            int driverNumber;
            if (!Int32.TryParse(propertyName.Substring("DalroLia.Team.DriverShare".Length, 2),
                NumberStyles.None, CultureInfo.InvariantCulture, out driverNumber)
                || driverNumber < 1 || driverNumber > 6
                || propertyName["DalroLia.Team.DriverShare".Length + 2] != '.') return null;
            NativePlanDriverTimeEntry driver = driverNumber <= snapshot.Drivers.Length ? snapshot.Drivers[driverNumber - 1] : null;
            string field = propertyName.Substring("DalroLia.Team.DriverShare".Length + 3);
            // Slots beyond the known drivers return placeholder values: empty name, waiting
            // status, false, or NaN for numbers.
            if (driver == null)
            {
                if (field == "Name") return string.Empty;
                if (field == "Status") return "WACHTEN";
                if (field == "Active") return false;
                return double.NaN;
            }
            // Example: with 3600 s required and 1500 s driven, remaining is 2100 and percent is
            // about 41.7. Percent is capped at 100, and remaining never goes below 0.
            double remaining = snapshot.RuleKnown ? Math.Max(0.0, snapshot.RequiredSeconds - driver.DrivenSeconds) : double.NaN;
            double percent = snapshot.RuleKnown ? Math.Min(100.0, driver.DrivenSeconds / snapshot.RequiredSeconds * 100.0) : double.NaN;
            if (field == "Name") return driver.Name;
            if (field == "DrivenSeconds") return driver.DrivenSeconds;
            if (field == "RemainingSeconds") return remaining;
            if (field == "Percent") return percent;
            if (field == "Active") return driver.Active;
            // Within 0.5 s of the requirement counts as met, even for the active driver.
            if (field == "Status") return snapshot.RuleKnown ? (remaining <= 0.5 ? "VOLDAAN" : (driver.Active ? "ACTIEF" : "NOG NODIG")) : (driver.Active ? "ACTIEF" : "REGEL ONBEKEND");
            // Unrecognized field names return null.
            return null;
        }

        /// <summary>
        /// Saves immediately, bypassing the 5 s throttle in Observe.
        /// </summary>
        public void Flush()
        {
            Save();
        }

        private DriverTimeRecord FindOrAdd(string name)
        {
            if (document.Drivers == null) document.Drivers = new List<DriverTimeRecord>();
            foreach (DriverTimeRecord record in document.Drivers)
                if (record != null && String.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase)) return record;
            var created = new DriverTimeRecord { Name = name };
            if (document.Drivers.Count < MaximumDrivers) document.Drivers.Add(created);
            return created;
        }

        /// <summary>
        /// Returns null for a missing, empty or oversized file, or for any read or parse failure,
        /// which lets the constructor fall back to the next source.
        /// </summary>
        private DriverTimeDocument Read(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length <= 0 || info.Length > MaximumFileBytes) return null;
                return json.Deserialize<DriverTimeDocument>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a temporary file first, then File.Replace swaps it in and keeps the previous file
        /// as the backup. On the first save the temporary file is simply moved. Output over the
        /// size limit is silently not written, and failures are swallowed after the temporary file
        /// is removed.
        /// </summary>
        private void Save()
        {
            string temporary = file + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string text = json.Serialize(document);
                if (Encoding.UTF8.GetByteCount(text) > MaximumFileBytes) return;
                File.WriteAllText(temporary, text, Encoding.UTF8);
                if (File.Exists(file)) File.Replace(temporary, file, backup, true);
                else File.Move(temporary, file);
            }
            catch
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
        }

        /// <summary>
        /// Uses -1 sentinels for the unknown race clock, lap and required time, which turns off the
        /// related reset checks until real values arrive.
        /// </summary>
        private static DriverTimeDocument NewDocument(string key)
        {
            return new DriverTimeDocument { SchemaVersion = 1, SessionKey = key, LastRaceTimeLeftSeconds = -1.0,
                LastLap = -1, RequiredSeconds = -1.0, RequiredSource = "LMU REGEL NIET BESCHIKBAAR", Drivers = new List<DriverTimeRecord>() };
        }

        /// <summary>
        /// The list is cut to 16 records before invalid names are removed, so fewer than 16 may
        /// remain. Iterating in reverse keeps RemoveAt from shifting entries that have not been
        /// visited yet.
        /// </summary>
        private static void Sanitize(DriverTimeDocument value)
        {
            if (value.Drivers == null) value.Drivers = new List<DriverTimeRecord>();
            if (value.Drivers.Count > MaximumDrivers) value.Drivers.RemoveRange(MaximumDrivers, value.Drivers.Count - MaximumDrivers);
            for (int index = value.Drivers.Count - 1; index >= 0; index--)
            {
                DriverTimeRecord record = value.Drivers[index];
                string name = record == null ? null : SafeText(record.Name, 80);
                if (name == null) { value.Drivers.RemoveAt(index); continue; }
                record.Name = name;
                // Out-of-range or non-finite seat time is reset to zero rather than clamped.
                if (!Finite(record.DrivenSeconds) || record.DrivenSeconds < 0.0 || record.DrivenSeconds > 604800.0) record.DrivenSeconds = 0.0;
                record.Stints = Math.Max(0, Math.Min(1000, record.Stints));
            }
            value.SessionKey = SafeText(value.SessionKey, 256);
            value.ActiveName = SafeText(value.ActiveName, 80) ?? string.Empty;
            value.LastDriver = SafeText(value.LastDriver, 80) ?? string.Empty;
            if (!Finite(value.LastRaceTimeLeftSeconds) || value.LastRaceTimeLeftSeconds < 0.0) value.LastRaceTimeLeftSeconds = -1.0;
            // Allows up to 86400 s, which matches the 1440-minute limit on manual input.
            if (!Finite(value.RequiredSeconds) || value.RequiredSeconds <= 0.0 || value.RequiredSeconds > 86400.0) value.RequiredSeconds = -1.0;
        }

        /// <summary>
        /// Returns the trimmed text, or null when it is empty, longer than the maximum, or contains
        /// any control character.
        /// </summary>
        private static string SafeText(string value, int maximum)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0 || text.Length > maximum) return null;
            foreach (char character in text) if (Char.IsControl(character)) return null;
            return text;
        }
        private static bool Finite(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
    }

    /// <summary>
    /// Strategy outcome container. NaN numbers and the default objective mean no strategy has been
    /// evaluated.
    /// </summary>
    public sealed class IntegratedStrategyResult
    {
        public bool Available;
        public bool NetKnown;
        public bool Recommended;
        public bool WithinLearnedRange;
        public double StopsSaved;
        public string Objective = "GEEN";
        public double TargetFuelPerLap = double.NaN;
        public double SavingLitresPerLap = double.NaN;
        public double SavingPercent = double.NaN;
        public double AffectedLaps = double.NaN;
        public double ServiceSecondsSaved = double.NaN;
        public double TrackSecondsLost = double.NaN;
        public double NetGainSeconds = double.NaN;
        public double UncertaintySeconds = double.NaN;
        public double ProvenGainSeconds = double.NaN;
    }


    /// <summary>
    /// Flags laps that included pit lane, safety car, or movement before the green, by remembering
    /// whether any sample of the current lap was unsafe.
    /// </summary>
    internal sealed class NativePlanLapQuality
    {
        private int _lap = -1;
        private bool _lapHadUnsafeSegment;

        /// <summary>
        /// True only in a race with a known phase between 2 and 4, a phase timestamp no more than 2
        /// s old and not in the future, and a finite speed above 10 km/h.
        /// </summary>
        internal static bool IsMovingBeforeGreen(bool raceSession, bool phaseAvailable,
            int phase, DateTime phaseUtc, DateTime nowUtc, double speedKmh)
        {
            return raceSession && phaseAvailable
                && phase >= 2 && phase <= 4
                && phaseUtc != DateTime.MinValue && phaseUtc <= nowUtc
                && (nowUtc - phaseUtc).TotalSeconds <= 2.0
                && !Double.IsNaN(speedKmh) && !Double.IsInfinity(speedKmh)
                && speedKmh > 10.0;
        }

        /// <summary>
        /// Returns true only on the call where the lap number rises and the finished lap was
        /// unsafe. For example, a pit sample on lap 5 followed by a lap-6 sample returns true. The
        /// sample that advances the lap counts for both laps, and the first call or a lap decrease
        /// restarts tracking and returns false.
        /// </summary>
        internal bool Observe(int currentLap, bool movingBeforeGreen, bool inPitLane,
            bool safetyCarActive)
        {
            if (currentLap < 0) return false;
            bool segmentUnsafe = movingBeforeGreen || inPitLane || safetyCarActive;
            if (_lap < 0 || currentLap < _lap)
            {
                _lap = currentLap;
                _lapHadUnsafeSegment = segmentUnsafe;
                return false;
            }
            if (currentLap == _lap)
            {
                _lapHadUnsafeSegment |= segmentUnsafe;
                return false;
            }
            bool completedLapUnsafe = _lapHadUnsafeSegment || segmentUnsafe;
            _lap = currentLap;
            _lapHadUnsafeSegment = segmentUnsafe;
            return completedLapUnsafe;
        }

        /// <summary>
        /// Clears tracking so the next Observe starts fresh.
        /// </summary>
        internal void Reset()
        {
            _lap = -1;
            _lapHadUnsafeSegment = false;
        }
    }
    /// <summary>
    /// Estimates fuel use per lap as an exponential average of the fuel dropped across clean,
    /// consecutive laps.
    /// </summary>
    public sealed class NativePlanFuelConsumptionEstimator
    {
        private bool initialized;
        private int lap;
        private double fuel;
        private double lastFuel;
        private double average = double.NaN;
        private bool lapInvalid;

        private static bool Finite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        public void Reset()
        {
            initialized = false; lap = 0; fuel = 0; lastFuel = 0; average = double.NaN; lapInvalid = false;
        }

        /// <summary>
        /// fuelPerLap always receives the current average. The return value tells whether that
        /// average is finite, except on a restart, which gives NaN and false.
        /// </summary>
        public bool Observe(int currentLap, double currentFuelLitres, out double fuelPerLap, bool inPitLane = false)
        {
            fuelPerLap = average;
            // Invalid readings are ignored, and the current average is kept.
            if (currentLap < 0 || !Finite(currentFuelLitres) || currentFuelLitres < 0.0 || currentFuelLitres > 500.0)
                return Finite(average);
            // The first call, a lap going backwards, or a skip of more than one lap restarts
            // tracking. The average is cleared, and the partial first lap is marked invalid.
            if (!initialized || currentLap < lap || currentLap > lap + 1)
            {
                Reset();
                initialized = true; lap = currentLap; fuel = currentFuelLitres; lastFuel = currentFuelLitres;
                lapInvalid = true; fuelPerLap = double.NaN; return false;
            }
            if (currentLap == lap)
            {
                // A pit-lane sample or a fuel rise above 0.05 L, such as from refuelling, spoils
                // the current lap's sample.
                if (inPitLane || currentFuelLitres > lastFuel + 0.05) lapInvalid = true;
                lastFuel = currentFuelLitres;
                return Finite(average);
            }
            int lapDelta = currentLap - lap;
            // Because skips reset earlier, lapDelta is 1 here, and the sample is the fuel at the
            // lap start minus the fuel now.
            double sample = (fuel - currentFuelLitres) / lapDelta;
            bool accepted = lapDelta == 1 && !lapInvalid && !inPitLane && Finite(sample) && sample > 0.01 && sample <= 100.0;
            // The new lap starts invalid if it began in the pit lane.
            lap = currentLap; fuel = currentFuelLitres; lastFuel = currentFuelLitres; lapInvalid = inPitLane;
            if (!accepted) return Finite(average);
            // Example: an average of 3.0 and a sample of 3.4 give 3.0*0.65 + 3.4*0.35 = 3.14. The
            // first accepted sample becomes the average directly.
            average = Finite(average) ? average * 0.65 + sample * 0.35 : sample;
            fuelPerLap = average;
            return true;
        }
    }
}
