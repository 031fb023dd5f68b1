using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// The core of the plan view: parses a PLAN_STATE (v3) plan into stints, drivers, service and
    /// timing, places it on the race clock, and fills the automatic values from live data.
    /// </summary>
    public sealed partial class NativePlanView
    {
        private const int RowsPerPage = 6;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<string> rosterNames = new List<string>();
        private List<PlanStint> baseTimeline = new List<PlanStint>();
        private int currentIndex = -1;
        private bool live;
        private bool currentInPit;
        private double raceElapsed = double.NaN;
        private double liveShift;
        private int completed;

        private void Set(string name, object value) { values[Prefix + name] = value; }

        private double Num(string name)
        {
            object value = Value(Prefix + name);
            return value is double || value is int || value is long ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
        }

        public bool Load(string packet, string eventId, string teamId, int page, double? remainingPlanSeconds,
            double liveShiftSeconds = 0d, int completedStints = 0, bool pitTimingReliable = false, bool inPitLane = false,
            int pitStintIndex = -1, double pitEntryElapsedSeconds = double.NaN, double lastPitDeltaSeconds = 0d,
            int confirmedCompletedStints = 0)
        {
            Dictionary<string, object> plan;
            long revision;
            var drivers = new List<KeyValuePair<string, string>>();
            var stints = new List<PlanStint>();
            var rows = new List<Dictionary<string, object>>();
            double minimumMinutes;
            try
            {
                if (string.IsNullOrEmpty(packet) || packet.Length > 200000) throw new FormatException();
                var root = Obj(new JavaScriptSerializer { MaxJsonLength = 200000 }.DeserializeObject(packet));
                if (Text(Get(root, "type"), 32) != "PLAN_STATE" || Number(Get(root, "version"), 3, 3) != 3 ||
                    Text(Get(root, "eventId"), 64) != eventId || Text(Get(root, "teamId"), 64) != teamId)
                    throw new FormatException();
                revision = (long)Number(Get(root, "revision"), 0, long.MaxValue);
                // A team without a saved plan gets "plan": null, which reads as an empty plan.
                object planValue = Get(root, "plan");
                plan = planValue == null ? new Dictionary<string, object> { { "drivers", new object[0] }, { "stints", new object[0] } } : Obj(planValue);
                minimumMinutes = plan.ContainsKey("minimumMinutes") && plan["minimumMinutes"] != null ? Number(plan["minimumMinutes"], 0, 1440) : 0d;
                var driverList = Get(plan, "drivers") as object[];
                var stintList = Get(plan, "stints") as object[];
                if (driverList == null || stintList == null || driverList.Length > 16 || stintList.Length > 200) throw new FormatException();
                foreach (object item in driverList)
                {
                    var driver = Obj(item);
                    drivers.Add(new KeyValuePair<string, string>(Text(Get(driver, "id"), 64), Text(Get(driver, "name"), 80).Trim()));
                }
                double clock = 0d;
                for (int index = 0; index < stintList.Length; index++)
                {
                    var row = Obj(stintList[index]);
                    string id = Text(Get(row, "driver"), 64);
                    string name = null;
                    foreach (var driver in drivers) if (driver.Key == id) name = driver.Value;
                    if (name == null) throw new FormatException();
                    var stint = new PlanStint
                    {
                        Number = index + 1, DriverId = id, Driver = name,
                        Minutes = Number(Get(row, "minutes"), 1, 1440),
                        PitSeconds = Number(Get(row, "pitSeconds"), 0, 1800),
                        Tyres = Text(Get(row, "tyres"), 32),
                        Note = row.ContainsKey("note") ? row["note"] as string ?? string.Empty : string.Empty,
                        Start = clock
                    };
                    stint.End = clock + stint.Minutes * 60d;
                    clock = stint.End + (index + 1 < stintList.Length ? stint.PitSeconds : 0d);
                    stints.Add(stint);
                    rows.Add(row);
                }
            }
            catch (Exception error)
            {
                if (!(error is FormatException) && !(error is ArgumentException) && !(error is InvalidOperationException)) throw;
                Clear("STINTPLAN ONGELDIG");
                return false;
            }

            baseTimeline = stints;
            rosterNames.Clear();
            foreach (var driver in drivers) if (ResolveRosterDriver(driver.Value) == null) rosterNames.Add(driver.Value);
            liveShift = Finite(liveShiftSeconds) ? liveShiftSeconds : 0d;
            completed = Math.Max(0, completedStints);
            double drive = 0d, pit = 0d;
            for (int i = 0; i < stints.Count; i++) { drive += stints[i].Minutes * 60d; if (i + 1 < stints.Count) pit += stints[i].PitSeconds; }
            double total = drive + pit;
            int pages = Math.Max(1, (stints.Count + RowsPerPage - 1) / RowsPerPage);
            page = Math.Max(0, Math.Min(pages - 1, page));

            Set("Status", stints.Count == 0 ? "STINTPLAN LEEG" : "STINTPLAN GELADEN");
            Set("Event", plan.ContainsKey("event") ? plan["event"] as string ?? string.Empty : string.Empty);
            Set("Team", plan.ContainsKey("team") ? plan["team"] as string ?? string.Empty : string.Empty);
            Set("Revision", revision);
            Set("Count", stints.Count);
            Set("Page", page);
            Set("Pages", pages);
            Set("MinimumDriverMinutes", minimumMinutes);
            Set("TotalSeconds", total);
            Set("TotalDriveSeconds", drive);
            Set("TotalPitSeconds", pit);
            Set("DriverCount", drivers.Count);
            for (int d = 0; d < 16; d++) Set("Driver" + (d + 1).ToString("00") + "Name", d < drivers.Count ? drivers[d].Value : string.Empty);
            object stock;
            bool stockKnown = plan.TryGetValue("tyreStock", out stock) && (stock is int || stock is long || stock is double);
            Set("TyreStockPlanKnown", stockKnown);
            object command;
            var teamCommand = plan.TryGetValue("teamCommand", out command) ? command as Dictionary<string, object> : null;
            string mode = teamCommand != null ? teamCommand.ContainsKey("mode") ? teamCommand["mode"] as string ?? "normal" : "normal" : "normal";
            Set("CommandMode", mode);
            Set("CommandLabel", mode == "box" ? "BOX" : mode == "push" ? "PUSH" : mode == "save" ? "SPAAR" : "NORMAAL");
            Set("CommandBy", teamCommand != null && teamCommand.ContainsKey("by") ? teamCommand["by"] as string ?? string.Empty : string.Empty);
            Set("CommandUpdatedAt", teamCommand != null && teamCommand.ContainsKey("updatedAt") ? Convert.ToString(teamCommand["updatedAt"], CultureInfo.InvariantCulture) : string.Empty);
            Set("CommandActive", mode != "normal");

            // Place the plan on the race clock when the remaining plan time is known.
            live = remainingPlanSeconds.HasValue && Finite(remainingPlanSeconds.Value) && stints.Count > 0;
            raceElapsed = live ? Math.Max(0d, total - Math.Max(0d, remainingPlanSeconds.Value)) : double.NaN;
            currentInPit = live && inPitLane && pitStintIndex >= 0 && pitStintIndex < stints.Count;
            currentIndex = stints.Count == 0 ? -1 : currentInPit ? pitStintIndex
                : live ? ClockStintIndex(stints, raceElapsed, liveShift, completed)
                : Math.Min(stints.Count - 1, completed);
            Set("Live", live);
            Set("RaceElapsedSeconds", raceElapsed);
            Set("PlanRemainingSeconds", live ? Math.Max(0d, remainingPlanSeconds.Value) : total);
            Set("LiveShiftSeconds", liveShift);
            Set("CompletedCount", completed);
            Set("ConfirmedCompletedCount", Math.Max(0, confirmedCompletedStints));
            Set("LastPitDeltaSeconds", Finite(lastPitDeltaSeconds) ? lastPitDeltaSeconds : 0d);
            Set("TimelinePlanExhausted", live && raceElapsed >= total);
            Set("PitTimingReliable", pitTimingReliable);
            if (currentIndex >= 0)
            {
                PlanStint current = stints[currentIndex];
                double shift = ShiftFor(currentIndex);
                double remaining;
                if (currentInPit)
                {
                    double pitStart = Finite(pitEntryElapsedSeconds) ? pitEntryElapsedSeconds : current.End + shift;
                    remaining = Math.Max(0d, pitStart + current.PitSeconds - raceElapsed);
                    Set("CurrentPitElapsedSeconds", Math.Max(0d, raceElapsed - pitStart));
                }
                else
                {
                    remaining = live ? Math.Max(0d, current.End + shift - raceElapsed) : current.End - current.Start;
                    Set("CurrentPitElapsedSeconds", 0d);
                }
                bool hasStop = currentIndex + 1 < stints.Count;
                PlanStint next = hasStop ? stints[currentIndex + 1] : null;
                Set("CurrentPhase", currentInPit ? "PIT" : "STINT");
                Set("CurrentNumber", current.Number);
                Set("CurrentDriver", current.Driver);
                Set("CurrentRemainingSeconds", remaining);
                Set("NextDriver", next == null ? string.Empty : next.Driver);
                Set("NextPitAt", hasStop ? Clock(current.End + shift) : "--:--:--");
                Set("UpcomingStopKnown", hasStop);
                Set("UpcomingStopStintNumber", hasStop ? current.Number : 0);
                Set("UpcomingStopAt", hasStop ? current.End + shift : double.NaN);
                Set("UpcomingStopDriver", next == null ? string.Empty : next.Driver);
                Set("UpcomingStopPitSeconds", hasStop ? current.PitSeconds : 0d);
                Set("UpcomingStopPitMode", hasStop ? RowText(rows[currentIndex], "pitMode", "manual") : string.Empty);
                Set("UpcomingStopPitSourceSamples", hasStop ? RowInt(rows[currentIndex], "pitSourceSamples") : 0);
                Set("UpcomingStopTyres", hasStop ? current.Tyres : "none");
                Set("UpcomingStopNextStintSeconds", next == null ? 0d : next.Minutes * 60d);
            }
            else
            {
                Set("CurrentPhase", "GEEN PLAN");
                Set("CurrentNumber", 0);
                Set("CurrentDriver", string.Empty);
                Set("CurrentRemainingSeconds", 0d);
                Set("CurrentPitElapsedSeconds", 0d);
                Set("NextDriver", string.Empty);
                Set("NextPitAt", "--:--:--");
                Set("UpcomingStopKnown", false);
            }

            int planned = 0;
            for (int i = Math.Max(0, currentIndex); i >= 0 && i + 1 < stints.Count; i++) planned += TyreCount(stints[i].Tyres);
            Set("TyresPlanned", planned);
            Set("SelectedNumber", 0);
            Set("EditStatus", string.Empty);
            for (int r = 0; r < RowsPerPage; r++)
            {
                int index = page * RowsPerPage + r;
                string p = "Row" + (r + 1).ToString("00") + ".";
                bool present = index < stints.Count;
                PlanStint s = present ? stints[index] : null;
                Dictionary<string, object> row = present ? rows[index] : null;
                double shift = present ? ShiftFor(index) : 0d;
                Set(p + "Number", present ? s.Number : 0);
                Set(p + "Driver", present ? s.Driver : string.Empty);
                Set(p + "Start", present ? Clock(s.Start + shift) : string.Empty);
                Set(p + "End", present ? Clock(s.End + shift) : string.Empty);
                Set(p + "Minutes", present ? s.Minutes : 0d);
                Set(p + "PitSeconds", present ? s.PitSeconds : 0d);
                Set(p + "PitMode", present ? RowText(row, "pitMode", "manual") : string.Empty);
                Set(p + "PitSourceSamples", present ? RowInt(row, "pitSourceSamples") : 0);
                Set(p + "Tyres", present ? s.Tyres : string.Empty);
                Set(p + "Note", present ? s.Note : string.Empty);
                double fuel = present ? RowNumber(row, "fuelTargetLitres") : double.NaN;
                double energy = present ? RowNumber(row, "energyTargetPercent") : double.NaN;
                Set(p + "FuelTargetLitres", fuel);
                Set(p + "FuelTargetMode", present ? RowText(row, "fuelMode", "auto") : string.Empty);
                Set(p + "FuelTargetDisplay", !present ? string.Empty : Finite(fuel) ? fuel.ToString("0.0", CultureInfo.InvariantCulture) + " L" : "AUTO");
                Set(p + "EnergyTargetPercent", energy);
                Set(p + "EnergyTargetMode", present ? RowText(row, "energyMode", "auto") : string.Empty);
                Set(p + "EnergyTargetDisplay", !present ? string.Empty : Finite(energy) ? energy.ToString("0", CultureInfo.InvariantCulture) + "%" : "AUTO");
                Set(p + "ServiceTargetEditable", present && index + 1 < stints.Count);
            }
            return true;
        }

        /// <summary>Empties the view: every value goes, and the status tells why.</summary>
        public void Clear(string status)
        {
            values.Clear();
            rosterNames.Clear();
            baseTimeline = new List<PlanStint>();
            currentIndex = -1;
            live = currentInPit = false;
            raceElapsed = double.NaN;
            liveShift = 0d;
            completed = 0;
            Set("Status", string.IsNullOrWhiteSpace(status) ? "Stintplan niet verbonden" : status);
            Set("Count", 0);
            Set("Page", 0);
            Set("Pages", 1);
            Set("Live", false);
        }

        /// <summary>The driver and tyre service of one stint (0-based).</summary>
        public bool TryGetStintService(int index, out string driver, out string service)
        {
            driver = service = null;
            if (index < 0 || index >= baseTimeline.Count) return false;
            driver = baseTimeline[index].Driver;
            service = baseTimeline[index].Tyres;
            return true;
        }

        /// <summary>
        /// The planned clock of one stint (0-based) without live shift: its start, its end (the
        /// pit entry) and the pit seconds that follow it.
        /// </summary>
        public bool TryGetStintTiming(int index, out double start, out double end, out double pitSeconds)
        {
            start = end = pitSeconds = double.NaN;
            if (index < 0 || index >= baseTimeline.Count) return false;
            start = baseTimeline[index].Start;
            end = baseTimeline[index].End;
            pitSeconds = index + 1 < baseTimeline.Count ? baseTimeline[index].PitSeconds : 0d;
            return true;
        }

        private double ShiftFor(int index) { return live && index >= completed ? liveShift : 0d; }

        private static int TyreCount(string tyres)
        {
            string value = (tyres ?? string.Empty).ToLowerInvariant();
            if (value.StartsWith("all", StringComparison.Ordinal)) return 4;
            if (value.StartsWith("left", StringComparison.Ordinal) || value.StartsWith("right", StringComparison.Ordinal)) return 2;
            return 0;
        }

        private static string RowText(Dictionary<string, object> row, string key, string fallback)
        {
            object value;
            return row != null && row.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }

        private static int RowInt(Dictionary<string, object> row, string key)
        {
            double value = RowNumber(row, key);
            return Finite(value) ? (int)Math.Max(0, Math.Min(int.MaxValue, value)) : 0;
        }

        private static double RowNumber(Dictionary<string, object> row, string key)
        {
            object value;
            return row != null && row.TryGetValue(key, out value) && (value is int || value is long || value is double || value is decimal)
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
        }

        /// <summary>
        /// Judges the pit window against the cars around: the own car loses pitLossSeconds, and the
        /// window may move up to windowLaps laps either way to find the clearest air.
        /// </summary>
        public static NativePlanTrafficResult EvaluateTrafficWindow(NativePlanTrafficSnapshot snapshot, double pitLossSeconds,
            double referenceLapSeconds, int windowLaps)
        {
            var result = new NativePlanTrafficResult();
            if (snapshot == null || snapshot.Cars == null || !Finite(pitLossSeconds) || pitLossSeconds <= 0d) return result;
            NativePlanTrafficCar player = null;
            int players = 0;
            foreach (var car in snapshot.Cars) if (car != null && car.IsPlayer) { player = car; players++; }
            if (players != 1 || !Finite(player.GapToLeaderSeconds) || player.GapToLeaderSeconds < 0d) return result;
            double reference = Finite(referenceLapSeconds) && referenceLapSeconds > 0d ? referenceLapSeconds : TrafficPace(player, player.LastLapSeconds);
            double playerPace = TrafficPace(player, reference);
            double bestScore = double.PositiveInfinity;
            windowLaps = Math.Max(0, Math.Min(5, windowLaps));
            for (int offset = 0; offset <= windowLaps; offset = offset <= 0 ? -offset + 1 : -offset)
            {
                if (offset < -windowLaps) break;
                double exitGap = player.GapToLeaderSeconds + pitLossSeconds;
                int ahead = 0, within = 0, pitting = 0;
                double gapAhead = double.PositiveInfinity, gapBehind = double.PositiveInfinity;
                foreach (var car in snapshot.Cars)
                {
                    if (car == null || car.IsPlayer || !Finite(car.GapToLeaderSeconds)) continue;
                    if (car.InPitLane) { pitting++; continue; }
                    double pace = TrafficPace(car, reference);
                    // Over the offset laps each car gains or loses its pace difference to the own car.
                    double drift = Finite(pace) && Finite(playerPace) ? (pace - playerPace) * offset : 0d;
                    double gap = car.GapToLeaderSeconds + drift;
                    if (gap < exitGap) { ahead++; gapAhead = Math.Min(gapAhead, exitGap - gap); }
                    else gapBehind = Math.Min(gapBehind, gap - exitGap);
                    if (Math.Abs(gap - exitGap) <= 5d) within++;
                }
                double score = within * 10d + Math.Abs(offset);
                if (score < bestScore)
                {
                    bestScore = score;
                    result.WindowOffsetLaps = offset;
                    result.ProjectedPosition = ahead + 1;
                    result.CarsWithinFiveSeconds = within;
                    result.PittingCars = pitting;
                    result.GapAheadSeconds = double.IsInfinity(gapAhead) ? double.NaN : gapAhead;
                    result.GapBehindSeconds = double.IsInfinity(gapBehind) ? double.NaN : gapBehind;
                }
                if (windowLaps == 0) break;
            }
            result.Known = true;
            result.Risk = result.CarsWithinFiveSeconds >= 3 ? "HOOG" : result.CarsWithinFiveSeconds >= 1 ? "MIDDEL" : "LAAG";
            result.Confidence = Finite(reference) ? "MIDDEL" : "LAAG";
            result.Recommendation = result.WindowOffsetLaps == 0 ? "BOX VOLGENS PLAN"
                : result.WindowOffsetLaps > 0 ? "BOX " + result.WindowOffsetLaps.ToString(CultureInfo.InvariantCulture) + " RONDE(N) LATER"
                : "BOX " + (-result.WindowOffsetLaps).ToString(CultureInfo.InvariantCulture) + " RONDE(N) EERDER";
            result.Message = TrafficMessage(result);
            return result;
        }
    }

    /// <summary>One stint of the plan with its planned place on the race clock.</summary>
    internal sealed class PlanStint
    {
        public int Number;
        public string DriverId;
        public string Driver;
        public double Minutes;
        public double PitSeconds;
        public string Tyres;
        public string Note;
        public double Start;
        public double End;
    }

    /// <summary>Seeded random numbers for the race-flow scan, so one seed always gives the same runs.</summary>
    internal sealed class ScenarioRandom
    {
        private readonly Random random;
        private double spare = double.NaN;

        public ScenarioRandom(int seed) { random = new Random(seed); }

        /// <summary>A number in [0, 1).</summary>
        public double Unit() { return random.NextDouble(); }

        /// <summary>A standard normal number (Box-Muller).</summary>
        public double Normal()
        {
            if (!double.IsNaN(spare)) { double value = spare; spare = double.NaN; return value; }
            double u1 = 1d - random.NextDouble(), u2 = random.NextDouble();
            double radius = Math.Sqrt(-2d * Math.Log(u1));
            spare = radius * Math.Sin(2d * Math.PI * u2);
            return radius * Math.Cos(2d * Math.PI * u2);
        }
    }
}
