/*
 * Load parses and checks a PLAN_STATE version 3 packet, lays its stints on a plan clock in
 * seconds, places that clock on the race clock when the remaining plan time is given, and writes
 * the current stint, the upcoming stop and one page of six rows into the values dictionary.
 * ApplyAutomaticData then reads several of those values back and combines them with one
 * NativePlanAutomaticData snapshot to write the live, service, traffic, strategy and report
 * values. The fields currentIndex, raceElapsed, liveShift, completed and currentInPit carry Load's
 * results into those steps. Clear resets everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// The core of the plan view: parses a PLAN_STATE (v3) plan into stints, drivers, service and
    /// timing, places it on the race clock, and fills the automatic values from live data.
    /// </summary>
    public sealed partial class NativePlanView
    {
        /// <summary>
        /// Six rows to a page; pages are the stint count divided by six, rounded up, so 13 stints
        /// make 3 pages.
        /// </summary>
        private const int RowsPerPage = 6;
        /// <summary>
        /// Every published value lives here under Prefix plus its name; Set overwrites, and only
        /// Clear removes entries.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        /// <summary>
        /// Filled by Load with each plan driver name for which ResolveRosterDriver returns null at
        /// that moment.
        /// </summary>
        private readonly List<string> rosterNames = new List<string>();
        /// <summary>
        /// The parsed stints without any live shift; TryGetStintService, TryGetStintTiming and
        /// PlannedRemainingSeconds read it.
        /// </summary>
        private List<PlanStint> baseTimeline = new List<PlanStint>();
        /// <summary>
        /// -1 only when the plan has no stints.
        /// </summary>
        private int currentIndex = -1;
        private bool live;
        private bool currentInPit;
        private double raceElapsed = double.NaN;
        /// <summary>
        /// Added to the planned times of every stint from the completed count on, and only while
        /// live.
        /// </summary>
        private double liveShift;
        private int completed;
        /// <summary>
        /// -1 while the plan carries no numeric tyreStock.
        /// </summary>
        private int planTyreStock = -1;

        private void Set(string name, object value) { values[Prefix + name] = value; }

        /// <summary>
        /// Reads a published value as a number: int, long and double convert, while a missing or
        /// non-numeric value gives NaN.
        /// </summary>
        private double Num(string name)
        {
            object value = Value(Prefix + name);
            return value is double || value is int || value is long ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
        }

        /// <summary>
        /// Returns false and clears the view when the packet fails any check; on success it
        /// replaces the timeline and the published plan values. page is clamped into range, and the
        /// optional arguments carry the live state: the shift of the remaining stints, the
        /// completed and confirmed stint counts, the pit-lane state with its stint and entry time,
        /// and the last pit delta.
        /// </summary>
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
                // An empty or oversized packet is rejected before parsing; MaxJsonLength below
                // uses the same limit.
                if (string.IsNullOrEmpty(packet) || packet.Length > 200000) throw new FormatException();
                var root = Obj(new JavaScriptSerializer { MaxJsonLength = 200000 }.DeserializeObject(packet));
                // The type must be PLAN_STATE, the version exactly 3, and eventId and teamId must
                // equal the caller's; any mismatch is handled as an invalid plan.
                if (Text(Get(root, "type"), 32) != "PLAN_STATE" || Number(Get(root, "version"), 3, 3) != 3 ||
                    Text(Get(root, "eventId"), 64) != eventId || Text(Get(root, "teamId"), 64) != teamId)
                    throw new FormatException();
                revision = (long)Number(Get(root, "revision"), 0, long.MaxValue);
                // A team without a saved plan gets "plan": null, which reads as an empty plan.
                object planValue = Get(root, "plan");
                plan = planValue == null ? new Dictionary<string, object> { { "drivers", new object[0] }, { "stints", new object[0] } } : Obj(planValue);
                // A missing or null minimumMinutes reads as 0; a present one is passed to Number
                // with the range 0–1440.
                minimumMinutes = plan.ContainsKey("minimumMinutes") && plan["minimumMinutes"] != null ? Number(plan["minimumMinutes"], 0, 1440) : 0d;
                var driverList = Get(plan, "drivers") as object[];
                var stintList = Get(plan, "stints") as object[];
                // Both lists must be arrays; more than 16 drivers or 200 stints rejects the plan.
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
                    // With repeated driver ids the last match wins; a stint whose driver id is not
                    // listed rejects the whole plan.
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
                    // End is the pit entry; the next stint starts after this stint's pit seconds,
                    // except that the last stint adds none. Stints of 60 and 45 minutes with 70 s
                    // between them run 0–3600 and 3670–6370.
                    stint.End = clock + stint.Minutes * 60d;
                    clock = stint.End + (index + 1 < stintList.Length ? stint.PitSeconds : 0d);
                    stints.Add(stint);
                    rows.Add(row);
                }
            }
            catch (Exception error)
            {
                // Only format, argument and invalid-operation errors count as an invalid plan; any
                // other exception propagates. All fields are assigned after parsing, so a failed
                // load leaves the view cleared and never half-filled.
                if (!(error is FormatException) && !(error is ArgumentException) && !(error is InvalidOperationException)) throw;
                Clear("STINTPLAN ONGELDIG");
                return false;
            }

            baseTimeline = stints;
            rosterNames.Clear();
            // ResolveRosterDriver runs before each add, so the list depends on what it returns for
            // the names already added.
            foreach (var driver in drivers) if (ResolveRosterDriver(driver.Value) == null) rosterNames.Add(driver.Value);
            // A non-finite shift is taken as 0.
            liveShift = Finite(liveShiftSeconds) ? liveShiftSeconds : 0d;
            completed = Math.Max(0, completedStints);
            double drive = 0d, pit = 0d;
            // Pit time after the last stint is left out, matching the clock above: 3600 + 70 +
            // 2700 gives a total of 6370 s.
            for (int i = 0; i < stints.Count; i++) { drive += stints[i].Minutes * 60d; if (i + 1 < stints.Count) pit += stints[i].PitSeconds; }
            double total = drive + pit;
            int pages = Math.Max(1, (stints.Count + RowsPerPage - 1) / RowsPerPage);
            // A page past the end moves to the last page and a negative one to page 0: page 5 of 2
            // pages becomes 1.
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
            // All 16 driver slots are written every load, so slots beyond the plan's drivers are
            // emptied.
            for (int d = 0; d < 16; d++) Set("Driver" + (d + 1).ToString("00") + "Name", d < drivers.Count ? drivers[d].Value : string.Empty);
            // A numeric tyreStock is truncated to an int by the cast (7.9 becomes 7); any other
            // type or a missing key gives -1.
            object stock;
            // The team's own count of tyres (the stock edits); LMU's inventory takes over when known.
            planTyreStock = plan.TryGetValue("tyreStock", out stock) && (stock is int || stock is long || stock is double)
                ? (int)Convert.ToDouble(stock, CultureInfo.InvariantCulture) : -1;
            object command;
            var teamCommand = plan.TryGetValue("teamCommand", out command) ? command as Dictionary<string, object> : null;
            // The mode falls back to normal when the command is missing, has no mode, or its mode
            // is not a string.
            string mode = teamCommand != null ? teamCommand.ContainsKey("mode") ? teamCommand["mode"] as string ?? "normal" : "normal" : "normal";
            Set("CommandMode", mode);
            Set("CommandLabel", mode == "box" ? "BOX" : mode == "push" ? "PUSH" : mode == "save" ? "SPAAR" : "NORMAAL");
            Set("CommandBy", teamCommand != null && teamCommand.ContainsKey("by") ? teamCommand["by"] as string ?? string.Empty : string.Empty);
            Set("CommandUpdatedAt", teamCommand != null && teamCommand.ContainsKey("updatedAt") ? Convert.ToString(teamCommand["updatedAt"], CultureInfo.InvariantCulture) : string.Empty);
            Set("CommandActive", mode != "normal");

            // Place the plan on the race clock when the remaining plan time is known.
            live = remainingPlanSeconds.HasValue && Finite(remainingPlanSeconds.Value) && stints.Count > 0;
            // Elapsed race time is the total minus what remains: a total of 6370 s with 2000 s
            // remaining gives 4370 s. A negative remainder counts as 0 (elapsed equals the total),
            // and one above the total clamps elapsed to 0.
            raceElapsed = live ? Math.Max(0d, total - Math.Max(0d, remainingPlanSeconds.Value)) : double.NaN;
            // The pit phase needs a live clock, the pit-lane flag and a stint index inside the
            // plan.
            currentInPit = live && inPitLane && pitStintIndex >= 0 && pitStintIndex < stints.Count;
            // A pit stint wins, then ClockStintIndex with the race clock, shift and completed
            // count; without a live clock the stint after the completed ones is current, capped at
            // the last stint.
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
            // True once elapsed time reaches the plan total, i.e. the plan has run out.
            Set("TimelinePlanExhausted", live && raceElapsed >= total);
            Set("PitTimingReliable", pitTimingReliable);
            if (currentIndex >= 0)
            {
                PlanStint current = stints[currentIndex];
                double shift = ShiftFor(currentIndex);
                double remaining;
                if (currentInPit)
                {
                    // The pit starts at the measured entry time when known, else at the stint's
                    // shifted planned end. Entry at 3600 s with 70 s planned and elapsed 3620 s
                    // leaves 50 s remaining and 20 s spent in the pit.
                    double pitStart = Finite(pitEntryElapsedSeconds) ? pitEntryElapsedSeconds : current.End + shift;
                    remaining = Math.Max(0d, pitStart + current.PitSeconds - raceElapsed);
                    Set("CurrentPitElapsedSeconds", Math.Max(0d, raceElapsed - pitStart));
                }
                else
                {
                    // Without a live clock the whole planned length of the stint is shown as
                    // remaining.
                    remaining = live ? Math.Max(0d, current.End + shift - raceElapsed) : current.End - current.Start;
                    Set("CurrentPitElapsedSeconds", 0d);
                }
                // The last stint has no stop after it, so all upcoming-stop values fall back to
                // their empty forms.
                bool hasStop = currentIndex + 1 < stints.Count;
                PlanStint next = hasStop ? stints[currentIndex + 1] : null;
                Set("CurrentPhase", currentInPit ? "PIT" : "STINT");
                Set("CurrentNumber", current.Number);
                Set("CurrentDriver", current.Driver);
                Set("CurrentRemainingSeconds", remaining);
                Set("NextDriver", next == null ? string.Empty : next.Driver);
                // The upcoming stop belongs to the current stint: it happens at that stint's
                // shifted end and takes that stint's pit seconds and tyres.
                Set("NextPitAt", hasStop ? Clock(current.End + shift) : "--:--:--");
                Set("UpcomingStopKnown", hasStop);
                Set("UpcomingStopStintNumber", hasStop ? current.Number : 0);
                Set("UpcomingStopAt", hasStop ? current.End + shift : double.NaN);
                Set("UpcomingStopDriver", next == null ? string.Empty : next.Driver);
                Set("UpcomingStopPitSeconds", hasStop ? current.PitSeconds : 0d);
                // Pit mode and its sample count are read from the raw stint object, since
                // PlanStint does not keep them.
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
            // Counts the tyres of every stop from the current stint up to the second-to-last
            // stint, as the last stint has no stop. Four stints with current index 1 and tyres
            // all, left, all, all count indices 1 and 2: 2 + 4 = 6.
            for (int i = Math.Max(0, currentIndex); i >= 0 && i + 1 < stints.Count; i++) planned += TyreCount(stints[i].Tyres);
            Set("TyresPlanned", planned);
            Set("SelectedNumber", 0);
            Set("EditStatus", string.Empty);
            // All six row slots are written; absent rows get empty or zero values so a longer
            // earlier page does not leave stale rows.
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
                // A missing or non-numeric fuel target shows as AUTO; a number shows with one
                // decimal, e.g. 42.5 L.
                Set(p + "FuelTargetDisplay", !present ? string.Empty : Finite(fuel) ? fuel.ToString("0.0", CultureInfo.InvariantCulture) + " L" : "AUTO");
                Set(p + "EnergyTargetPercent", energy);
                Set(p + "EnergyTargetMode", present ? RowText(row, "energyMode", "auto") : string.Empty);
                Set(p + "EnergyTargetDisplay", !present ? string.Empty : Finite(energy) ? energy.ToString("0", CultureInfo.InvariantCulture) + "%" : "AUTO");
                // Only stints followed by a stop have a service target to edit.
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
            planTyreStock = -1;
            // A blank reason gets the default not-connected text.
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
            // The last stint reports 0 pit seconds, as it has no stop after it.
            pitSeconds = index + 1 < baseTimeline.Count ? baseTimeline[index].PitSeconds : 0d;
            return true;
        }

        /// <summary>
        /// Completed stints keep their planned times; with 2 completed and a 90 s shift, stints
        /// from index 2 on move 90 s later.
        /// </summary>
        private double ShiftFor(int index) { return live && index >= completed ? liveShift : 0d; }

        /// <summary>
        /// Matches on the lower-cased prefix: all… means 4 tyres, left… or right… means 2, and
        /// anything else, including null and none, means 0.
        /// </summary>
        private static int TyreCount(string tyres)
        {
            string value = (tyres ?? string.Empty).ToLowerInvariant();
            if (value.StartsWith("all", StringComparison.Ordinal)) return 4;
            if (value.StartsWith("left", StringComparison.Ordinal) || value.StartsWith("right", StringComparison.Ordinal)) return 2;
            return 0;
        }

        /// <summary>
        /// A missing key or a non-string value gives the fallback.
        /// </summary>
        private static string RowText(Dictionary<string, object> row, string key, string fallback)
        {
            object value;
            return row != null && row.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }

        /// <summary>
        /// Negative values give 0, fractions are cut off and NaN gives 0.
        /// </summary>
        private static int RowInt(Dictionary<string, object> row, string key)
        {
            double value = RowNumber(row, key);
            return Finite(value) ? (int)Math.Max(0, Math.Min(int.MaxValue, value)) : 0;
        }

        /// <summary>
        /// Unlike Num, this also accepts decimal values.
        /// </summary>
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
            // An absent snapshot or a pit loss that is not positive gives a result with Known
            // false.
            if (snapshot == null || snapshot.Cars == null || !Finite(pitLossSeconds) || pitLossSeconds <= 0d) return result;
            NativePlanTrafficCar player = null;
            int players = 0;
            foreach (var car in snapshot.Cars) if (car != null && car.IsPlayer) { player = car; players++; }
            // Exactly one car must be marked as the player and its gap to the leader must be
            // finite and not negative.
            if (players != 1 || !Finite(player.GapToLeaderSeconds) || player.GapToLeaderSeconds < 0d) return result;
            double reference = Finite(referenceLapSeconds) && referenceLapSeconds > 0d ? referenceLapSeconds : TrafficPace(player, player.LastLapSeconds);
            double playerPace = TrafficPace(player, reference);
            double bestScore = double.PositiveInfinity;
            // The search is limited to at most five laps either side.
            windowLaps = Math.Max(0, Math.Min(5, windowLaps));
            // Offsets are tried in the order 0, +1, −1, +2, −2, … up to the limit; with windowLaps
            // 2 that is 0, 1, −1, 2, −2, after which 3 ends the loop.
            for (int offset = 0; offset <= windowLaps; offset = offset <= 0 ? -offset + 1 : -offset)
            {
                if (offset < -windowLaps) break;
                // The own car's exit gap is the same at every offset; only the other cars move
                // with their pace difference.
                double exitGap = player.GapToLeaderSeconds + pitLossSeconds;
                int ahead = 0, within = 0, pitting = 0;
                double gapAhead = double.PositiveInfinity, gapBehind = double.PositiveInfinity;
                foreach (var car in snapshot.Cars)
                {
                    if (car == null || car.IsPlayer || !Finite(car.GapToLeaderSeconds)) continue;
                    // Cars already in the pit lane are only counted, not placed around the exit
                    // gap.
                    if (car.InPitLane) { pitting++; continue; }
                    double pace = TrafficPace(car, reference);
                    // Over the offset laps each car gains or loses its pace difference to the own car.
                    double drift = Finite(pace) && Finite(playerPace) ? (pace - playerPace) * offset : 0d;
                    // A car 30 s behind the leader that is 0.5 s a lap slower than the own car
                    // sits at 31 s after a 2-lap offset.
                    double gap = car.GapToLeaderSeconds + drift;
                    // Every car that ends up ahead of the exit gap adds one place, so the
                    // projected position is cars ahead plus one.
                    if (gap < exitGap) { ahead++; gapAhead = Math.Min(gapAhead, exitGap - gap); }
                    else gapBehind = Math.Min(gapBehind, gap - exitGap);
                    // A car within 5 s either side counts as close traffic.
                    if (Math.Abs(gap - exitGap) <= 5d) within++;
                }
                // Each close car costs 10 points and each lap of offset 1 point, so one close car
                // at offset 0 (10) loses to a clear window at +1 (1). Only a strictly lower score
                // replaces the best, so on a tie the earlier-tried offset stays.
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
            // Three or more close cars is high risk, one or two medium, none low.
            result.Risk = result.CarsWithinFiveSeconds >= 3 ? "HOOG" : result.CarsWithinFiveSeconds >= 1 ? "MIDDEL" : "LAAG";
            result.Confidence = Finite(reference) ? "MIDDEL" : "LAAG";
            // A positive offset means boxing later, a negative one earlier.
            result.Recommendation = result.WindowOffsetLaps == 0 ? "BOX VOLGENS PLAN"
                : result.WindowOffsetLaps > 0 ? "BOX " + result.WindowOffsetLaps.ToString(CultureInfo.InvariantCulture) + " RONDE(N) LATER"
                : "BOX " + (-result.WindowOffsetLaps).ToString(CultureInfo.InvariantCulture) + " RONDE(N) EERDER";
            result.Message = TrafficMessage(result);
            return result;
        }

        /// <summary>
        /// Fills the automatic values from one snapshot of live data: telemetry, race format,
        /// resources, LMU service, memory, weather, opponents, driver time, live trend, stint
        /// balance, pit traffic, strategy options, scenarios and the race report. Stale
        /// telemetry leaves every strategy figure unknown.
        /// </summary>
        public void ApplyAutomaticData(NativePlanAutomaticData data)
        {
            if (data == null) return;
            bool fresh = data.TelemetryFresh;
            // Race figures need fresh telemetry in a known race session that has not finished.
            bool race = fresh && data.SessionKnown && data.RaceSession && !data.RaceFinished;

            // Telemetry and session.
            Set("AutoTelemetryFresh", fresh);
            Set("AutoTelemetryAgeSeconds", data.TelemetryAgeSeconds);
            Set("AutoRaceFinished", data.RaceFinished);
            Set("AutoSessionKnown", data.SessionKnown);
            Set("AutoSessionType", data.SessionType ?? string.Empty);
            Set("AutoRaceSession", data.RaceSession);
            Set("AutoTrackKey", data.TrackKey ?? string.Empty);
            Set("AutoVehicleKey", data.VehicleKey ?? string.Empty);
            string actual = (data.ActualDriver ?? string.Empty).Trim();
            string rosterDriver = ResolveRosterDriver(actual);
            Set("AutoActualDriver", actual);
            Set("AutoActualDriverRecognized", rosterDriver != null);
            object currentDriver = Value(Prefix + "CurrentDriver");
            // Matches only when the resolved roster name equals the plan's current driver,
            // ignoring case.
            Set("AutoDriverMatchesPlan", rosterDriver != null && string.Equals(rosterDriver, currentDriver as string, StringComparison.OrdinalIgnoreCase));
            Set("AutoInPitLane", data.InPitLane);
            Set("AutoSafetyCarActive", data.SafetyCarActive);
            Set("AutoYellowFlag", data.YellowFlag);
            Set("AutoPitStops", data.PitStops);
            Set("AutoLastPitSeconds", data.LastPitSeconds);

            // Race format: a known clock makes it TIME; a lap count alone makes it LAPS.
            bool clockKnown = Finite(data.RaceTimeLeftSeconds) && data.RaceTimeLeftSeconds >= 0d;
            bool durationKnown = Finite(data.RaceDurationSeconds) && data.RaceDurationSeconds > 0d;
            bool lapsKnown = data.TotalLaps > 0 && data.CurrentLap >= 0;
            // A race clock makes the format TIME even when a lap count is also known.
            string format = clockKnown ? "TIME" : lapsKnown ? "LAPS" : "ONBEKEND";
            // The current lap is counted as still to drive: 50 laps total on lap 48 leaves 3.
            int remainingLaps = lapsKnown ? Math.Max(0, data.TotalLaps - data.CurrentLap + 1) : 0;
            double reference = Finite(data.LastLapSeconds) && data.LastLapSeconds >= 20d ? data.LastLapSeconds
                : Finite(data.BestLapSeconds) && data.BestLapSeconds >= 20d ? data.BestLapSeconds : double.NaN;
            // Without a clock the remaining time is estimated from laps: 3 laps at a 100 s
            // reference give 300 s.
            double raceRemaining = clockKnown ? data.RaceTimeLeftSeconds : lapsKnown && Finite(reference) ? remainingLaps * reference : double.NaN;
            Set("AutoRaceFormat", format);
            Set("AutoRaceClockKnown", clockKnown);
            Set("AutoRaceDurationKnown", durationKnown);
            Set("AutoRaceDurationSeconds", data.RaceDurationSeconds);
            Set("AutoRaceTimeLeftSeconds", data.RaceTimeLeftSeconds);
            Set("AutoEstimatedRaceRemainingSeconds", raceRemaining);
            Set("AutoTotalLaps", data.TotalLaps);
            Set("AutoCurrentLap", data.CurrentLap);
            Set("AutoRemainingLaps", remainingLaps);
            Set("AutoLastLapSeconds", data.LastLapSeconds);
            Set("AutoBestLapSeconds", data.BestLapSeconds);
            Set("AutoReferenceLapSeconds", reference);
            Set("AutoReferenceLapKnown", Finite(reference));

            // Resources.
            bool fuelKnown = fresh && Finite(data.FuelLitres) && data.FuelLitres >= 0d && Finite(data.FuelPerLap) && data.FuelPerLap > 0d;
            // Fuel range in laps: 30 L at 3 L a lap is 10 laps.
            double fuelLaps = fuelKnown ? data.FuelLitres / data.FuelPerLap : double.NaN;
            bool energyKnown = fresh && Finite(data.VirtualEnergyPercent) && data.VirtualEnergyPercent >= 0d && Finite(data.VirtualEnergyPerLap) && data.VirtualEnergyPerLap > 0d;
            double energyLaps = energyKnown ? data.VirtualEnergyPercent / data.VirtualEnergyPerLap : double.NaN;
            bool tyreKnown = fresh && Finite(data.TyreRemainingPercent) && data.TyreRemainingPercent >= 0d && data.TyreRemainingPercent <= 100d;
            Set("AutoFuelKnown", fuelKnown);
            Set("AutoFuelLitres", data.FuelLitres);
            Set("AutoMaxFuelLitres", data.MaxFuelLitres);
            Set("AutoFuelPerLap", data.FuelPerLap);
            Set("AutoFuelLaps", fuelLaps);
            Set("AutoEnergyKnown", energyKnown);
            Set("AutoEnergyPercent", data.VirtualEnergyPercent);
            Set("AutoEnergyPerLap", data.VirtualEnergyPerLap);
            Set("AutoEnergyLaps", energyLaps);
            Set("AutoTyreKnown", tyreKnown);
            Set("AutoTyreRemainingPercent", data.TyreRemainingPercent);
            // With both ranges known the shorter one limits: 10 fuel laps and 8 energy laps give a
            // range of 8.
            double range = Finite(fuelLaps) && Finite(energyLaps) ? Math.Min(fuelLaps, energyLaps) : Finite(fuelLaps) ? fuelLaps : energyLaps;
            Set("AutoRangeKnown", Finite(range));
            Set("AutoRangeLaps", range);
            // Energy is named limiting when it is the only known range or strictly shorter; a tie
            // names fuel.
            Set("AutoLimitingResource", !Finite(range) ? "ONBEKEND" : Finite(energyLaps) && (!Finite(fuelLaps) || energyLaps < fuelLaps) ? "ENERGIE" : "FUEL");
            Set("AutoFuelUsageMultiplierKnown", data.FuelUsageMultiplierKnown);
            Set("AutoFuelUsageMultiplier", data.FuelUsageMultiplier);
            Set("AutoTyreWearMultiplierKnown", data.TyreWearMultiplierKnown);
            Set("AutoTyreWearMultiplier", data.TyreWearMultiplier);
            Set("AutoUsageMultiplierStatus", "FUEL " + UsageLabel(data.FuelUsageMultiplierKnown, data.FuelUsageMultiplier) + " // BANDEN " + UsageLabel(data.TyreWearMultiplierKnown, data.TyreWearMultiplier));
            bool seed = data.ExpectedFuelPerLapKnown || data.ExpectedVirtualEnergyPerLapKnown || data.ExpectedTyreWearPerLapKnown;
            Set("AutoPlanningSeedKnown", seed);
            Set("AutoPlanningSeedStatus", seed ? "LMU STARTWAARDEN BESCHIKBAAR" : "GEEN LMU STARTWAARDEN");
            Set("AutoExpectedFuelPerLap", data.ExpectedFuelPerLapKnown ? data.ExpectedFuelPerLapLitres : double.NaN);
            Set("AutoExpectedEnergyPerLap", data.ExpectedVirtualEnergyPerLapKnown ? data.ExpectedVirtualEnergyPerLapPercent : double.NaN);
            Set("AutoExpectedTyreWearPerLap", data.ExpectedTyreWearPerLapKnown ? data.ExpectedTyreWearPerLapPercent : double.NaN);
            Set("AutoLmuTyreInventoryKnown", data.LmuTyreInventoryKnown);
            Set("AutoLmuNewTyresAvailable", data.LmuNewTyresAvailable);
            Set("AutoLmuMaximumTyresAvailable", data.LmuMaximumTyresAvailable);
            Set("AutoLmuWeatherForecast", data.LmuWeatherForecast ?? string.Empty);
            // Energy is not a required input, so a car without virtual energy can still have
            // complete data.
            var missing = new List<string>();
            if (!fresh) missing.Add("TELEMETRIE");
            if (!fuelKnown) missing.Add("FUEL");
            if (!tyreKnown) missing.Add("BANDEN");
            if (!clockKnown && !lapsKnown) missing.Add("RACEDUUR");
            if (!Finite(reference)) missing.Add("RONDETIJD");
            Set("AutoDataComplete", missing.Count == 0);
            Set("AutoMissingData", string.Join(", ", missing.ToArray()));
            Set("AutoDataStatus", !fresh ? "GEEN DATA" : missing.Count == 0 ? "COMPLEET" : "ONVOLLEDIG");
            Set("StrategyInputsReady", fresh && missing.Count == 0);
            Set("StrategyInputsStatus", !fresh ? "GEEN ACTUELE TELEMETRIE" : missing.Count == 0 ? "STRATEGIEDATA GEREED" : "ONTBREEKT: " + string.Join(", ", missing.ToArray()));

            // Tyre selection in the LMU pit menu and the tyre stock.
            bool selection = fresh && data.LmuCurrentTyreSelectionKnown;
            // The pit-menu count is clamped to 0–4 before it is shown.
            int changed = Math.Max(0, Math.Min(4, data.LmuCurrentChangedTyres));
            Set("LiveTyreSelectionKnown", selection);
            Set("LiveTyreChangedCount", selection ? changed : 0);
            Set("LiveTyreCompound", selection ? data.LmuCurrentTyreCompound ?? string.Empty : string.Empty);
            Set("LiveTyreSelectionStatus", !selection ? "PITKEUZE ONBEKEND" : changed == 0 ? "PITKEUZE: GEEN BANDENWISSEL"
                : "PITKEUZE: " + changed.ToString(CultureInfo.InvariantCulture) + " BANDEN " + (data.LmuCurrentTyreCompound ?? string.Empty).Trim());
            // TyresPlanned comes from Load; if no plan value exists it reads as 0.
            int planned = Convert.ToInt32(Value(Prefix + "TyresPlanned") ?? 0, CultureInfo.InvariantCulture);
            // The remaining stock can go negative: 8 available with 6 planned leaves 2, while 4
            // available leaves −2.
            int available = data.LmuTyreInventoryKnown ? data.LmuNewTyresAvailable : planTyreStock;
            Set("TyreStockKnown", available >= 0);
            Set("TyresAvailable", Math.Max(0, available));
            Set("TyresRemaining", available >= 0 ? available - planned : 0);

            // LMU's own service estimate, split into its parts.
            bool estimate = fresh && data.LmuEstimateKnown && Finite(data.LmuEstimateTotalSeconds) && data.LmuEstimateTotalSeconds > 0d;
            Set("LmuEstimateKnown", estimate);
            Set("LmuEstimateTotalSeconds", data.LmuEstimateTotalSeconds);
            Set("LmuEstimateNormalSeconds", data.LmuEstimateNormalSeconds);
            Set("LmuEstimateDamageSeconds", data.LmuEstimateDamageSeconds);
            Set("LmuEstimatePenaltySeconds", data.LmuEstimatePenaltySeconds);
            var parts = new List<string>();
            if (estimate)
            {
                // The total always leads; service, damage and penalty parts are added only when
                // positive.
                parts.Add("LMU " + Whole(data.LmuEstimateTotalSeconds) + " S");
                if (Finite(data.LmuEstimateNormalSeconds) && data.LmuEstimateNormalSeconds > 0d) parts.Add("SERVICE " + Whole(data.LmuEstimateNormalSeconds) + " S");
                if (Finite(data.LmuEstimateDamageSeconds) && data.LmuEstimateDamageSeconds > 0d) parts.Add("SCHADE " + Whole(data.LmuEstimateDamageSeconds) + " S");
                if (Finite(data.LmuEstimatePenaltySeconds) && data.LmuEstimatePenaltySeconds > 0d) parts.Add("STRAF " + Whole(data.LmuEstimatePenaltySeconds) + " S");
            }
            Set("AutomaticPitEstimateKnown", estimate);
            Set("AutomaticPitEstimateSeconds", estimate ? data.LmuEstimateTotalSeconds : double.NaN);
            Set("AutomaticPitEstimateConfidence", estimate ? "HOOG" : "LAAG");
            Set("AutomaticPitStatus", estimate ? string.Join(" // ", parts.ToArray()) : "GEEN LMU-RAMING");

            // Memory: local pit-lane times, LMU's reported stops and repair times.
            Set("PitMemoryKnown", data.PitMemorySamples > 0);
            Set("PitMemorySamples", data.PitMemorySamples);
            Set("PitMemoryMedianSeconds", data.PitMemoryMedianSeconds);
            Set("PitMemoryFastestSeconds", data.PitMemoryFastestSeconds);
            Set("PitMemoryMedianFuelAddedLitres", data.PitMemoryMedianFuelAddedLitres);
            Set("PitMemoryConfidence", data.PitMemoryConfidence ?? "LAAG");
            Set("LmuServiceKnown", data.LmuServiceSamples > 0);
            Set("LmuServiceSamples", data.LmuServiceSamples);
            Set("LmuServiceMedianSeconds", data.LmuServiceMedianSeconds);
            Set("LmuServiceLatestSeconds", data.LmuServiceLatestSeconds);
            Set("LmuServiceConfidence", data.LmuServiceConfidence ?? "LAAG");
            Set("DamageRepairKnown", data.DamageRepairSamples > 0);
            Set("DamageRepairSamples", data.DamageRepairSamples);
            Set("DamageRepairMedianSeconds", data.DamageRepairMedianSeconds);
            Set("DamageRepairConfidence", data.DamageRepairConfidence ?? "LAAG");
            Set("PitModelKnown", data.PitModelKnown);
            Set("PitModelSamples", data.PitModelSamples);
            Set("PitModelBaseSeconds", data.PitModelBaseSeconds);
            Set("PitModelRefuelLitresPerSecond", data.PitModelRefuelLitresPerSecond);
            Set("PitModelTwoTyreSeconds", data.PitModelTwoTyreSeconds);
            Set("PitModelFourTyreSeconds", data.PitModelFourTyreSeconds);
            Set("PitModelDriverSwapSeconds", data.PitModelDriverSwapSeconds);
            Set("PitModelRmseSeconds", data.PitModelRmseSeconds);
            Set("PitModelConfidence", data.PitModelConfidence ?? "LAAG");
            Set("PaceModelKnown", data.PaceModelKnown);
            Set("PaceModelSamples", data.PaceModelSamples);
            Set("PaceModelBaseLapSeconds", data.PaceModelBaseLapSeconds);
            Set("PaceModelFuelSecondsPerLitre", data.PaceModelFuelSecondsPerLitre);
            Set("PaceModelTyreSecondsPerPercentUsed", data.PaceModelTyreSecondsPerPercentUsed);
            Set("PaceModelTyreWearPerLap", data.PaceModelTyreWearPerLap);
            Set("PaceModelRmseSeconds", data.PaceModelRmseSeconds);
            Set("PaceModelConfidence", data.PaceModelConfidence ?? "LAAG");
            Set("LiftCoastModelKnown", data.LiftCoastModelKnown);
            Set("LiftCoastModelSamples", data.LiftCoastModelSamples);
            Set("LiftCoastBaselineFuelPerLap", data.LiftCoastBaselineFuelPerLap);
            Set("LiftCoastSecondsPerLitreSaved", data.LiftCoastSecondsPerLitreSaved);
            Set("LiftCoastMaximumObservedSavingLitres", data.LiftCoastMaximumObservedSavingLitres);
            Set("LiftCoastModelRmseSeconds", data.LiftCoastModelRmseSeconds);
            Set("LiftCoastModelConfidence", data.LiftCoastModelConfidence ?? "LAAG");
            Set("BrakeZonesKnown", data.BrakeZonesKnown);
            Set("BrakeZoneCount", data.BrakeZonesKnown ? data.BrakeZoneCount : 0);
            Set("BrakeZone1ProgressPercent", data.BrakeZone1ProgressPercent);
            Set("BrakeZone1Sector", data.BrakeZone1Sector);
            Set("BrakeZone2ProgressPercent", data.BrakeZone2ProgressPercent);
            Set("BrakeZone2Sector", data.BrakeZone2Sector);
            Set("BrakeZone3ProgressPercent", data.BrakeZone3ProgressPercent);
            Set("BrakeZone3Sector", data.BrakeZone3Sector);
            Set("BrakeZoneConfidence", data.BrakeZoneConfidence ?? "LAAG");
            bool guidance = data.BrakeZonesKnown && data.BrakeZoneCount > 0 && data.LiftCoastModelKnown;
            Set("LiftCoastGuidanceKnown", guidance);
            // The guidance is a fixed 0.5 s earlier lift, and its text names only the first brake
            // zone.
            Set("LiftCoastSecondsEarlierPerZone", guidance ? 0.5d : double.NaN);
            Set("LiftCoastGuidance", guidance ? "LIFT 0.5 S EERDER BIJ " + BrakeZoneText(data.BrakeZone1Sector, data.BrakeZone1ProgressPercent) : "REMZONES WORDEN INGEMETEN");

            // Strategy history from earlier races: only a measured starting point.
            PitStopMemorySnapshot history = data.StrategyHistory;
            // History counts only when present and marked known; otherwise each figure is
            // published as unknown.
            bool historyKnown = history != null && history.StrategyHistoryKnown;
            Set("StrategyHistoryKnown", historyKnown);
            Set("StrategyHistorySamples", historyKnown ? history.StrategyHistorySamples : 0);
            Set("StrategyHistoryConfidence", historyKnown ? history.StrategyHistoryConfidence ?? "LAAG" : "LAAG");
            Set("StrategyHistoryAgeDays", historyKnown ? history.StrategyHistoryAgeDays : double.NaN);
            Set("StrategyHistoryTypicalStops", historyKnown ? history.StrategyHistoryTypicalStops : 0);
            Set("StrategyHistoryFuelKnown", historyKnown && history.StrategyHistoryFuelKnown);
            Set("StrategyHistoryFuelPerLap", historyKnown ? history.StrategyHistoryFuelPerLap : double.NaN);
            Set("StrategyHistoryPaceKnown", historyKnown && history.StrategyHistoryPaceKnown);
            Set("StrategyHistoryAverageLapSeconds", historyKnown ? history.StrategyHistoryAverageLapSeconds : double.NaN);
            Set("StrategyHistoryConsistencySeconds", historyKnown ? history.StrategyHistoryConsistencySeconds : double.NaN);
            Set("StrategyHistoryTyreKnown", historyKnown && history.StrategyHistoryTyreKnown);
            Set("StrategyHistoryTyreWearPerLap", historyKnown ? history.StrategyHistoryTyreWearPerLap : double.NaN);
            Set("StrategyHistoryPitDeltaKnown", historyKnown && history.StrategyHistoryPitDeltaKnown);
            Set("StrategyHistoryPitDeltaSeconds", historyKnown ? history.StrategyHistoryPitDeltaSeconds : double.NaN);
            Set("StrategyHistoryTrafficKnown", historyKnown && history.StrategyHistoryTrafficKnown);
            Set("StrategyHistoryTrafficLossSeconds", historyKnown ? history.StrategyHistoryTrafficLossSeconds : double.NaN);
            Set("StrategyHistoryFuelSeeded", data.StrategyHistoryFuelSeeded);
            Set("StrategyHistoryMessage", !historyKnown ? "GEEN EERDERE RACES"
                : history.StrategyHistorySamples.ToString(CultureInfo.InvariantCulture) + " RACES // ALLEEN STARTWAARDE" + (data.StrategyHistoryFuelSeeded ? " // FUEL GEZAAID" : string.Empty));

            // The order matters: ApplyStrategy reads values written by ApplyWeather,
            // ApplyDriverTime, ApplyDriverComparison, ApplyDynamicStop and the steps above, and
            // uses the stint balance returned by ApplyLiveTrend. ApplyDynamicStop in turn reads
            // the reference lap set above and the upcoming stop set by Load.
            ApplyWeather(data);
            ApplyOpponents(data, fresh);
            ApplyDriverTime(data);
            ApplyDriverComparison(data, fresh);
            ApplyDamage(data, fresh);
            ApplySavings(data, fresh);
            NativePlanStintBalanceResult balance = ApplyLiveTrend(data, fresh, reference);
            ApplyDynamicStop(data, fresh);
            ApplyPitTraffic(data, race, reference);
            ApplyStrategy(data, fresh, race, raceRemaining, reference, balance);
            // The practice preparation receives the values dictionary itself, along with the fuel
            // and energy ranges.
            PlannerPracticePreparation.Publish(values, data, fuelLaps, energyLaps);
            ApplyRaceReport(data);
        }

        private void ApplyWeather(NativePlanAutomaticData data)
        {
            NativePlanWeatherStrategyResult weather = PlannerWeather.Evaluate(data);
            Set("WeatherKnown", weather.Known);
            Set("WeatherForecastKnown", weather.ForecastKnown);
            Set("WeatherPeakRainPercent", weather.PeakRainPercent);
            Set("WeatherWetExpected", weather.WetExpected);
            Set("WeatherTransitionRisk", weather.TransitionRisk);
            Set("WeatherCanCompareDryCompounds", weather.CanCompareDryCompounds);
            Set("WeatherOptimizationReason", weather.OptimizationReason);
            Set("WeatherRecommendedCompound", weather.RecommendedCompound);
            Set("WeatherStrategyStatus", weather.Status);
            // Compounds are compared on wear only, and only when the weather is confirmed dry.
            NativePlanTyreCompoundWear best = null;
            // LMU's compound list is used when it has entries, otherwise the learned list.
            NativePlanTyreCompoundWear[] compounds = data.LmuTyreCompounds != null && data.LmuTyreCompounds.Length > 0 ? data.LmuTyreCompounds : data.LearnedTyreCompounds;
            if (weather.CanCompareDryCompounds && compounds != null)
                foreach (var compound in compounds)
                {
                    string name = compound == null ? string.Empty : (compound.Compound ?? string.Empty).Trim().ToUpperInvariant();
                    // Wet and intermediate compounds, blank names and missing or negative wear are
                    // skipped; the lowest wear wins and a tie keeps the first one seen.
                    if (name.Length == 0 || name.Contains("WET") || name.Contains("INTER") || !Finite(compound.WearPerLapPercent) || compound.WearPerLapPercent < 0d) continue;
                    if (best == null || compound.WearPerLapPercent < best.WearPerLapPercent) best = compound;
                }
            Set("CompoundStrategyKnown", best != null);
            Set("CompoundStrategyRecommended", best == null ? "ONBEKEND" : best.Compound.Trim().ToUpperInvariant());
            Set("CompoundStrategyStatus", best == null ? "BANDKEUZE: " + weather.OptimizationReason
                : "LAAGSTE SLIJTAGE " + best.Compound.Trim().ToUpperInvariant() + " " + best.WearPerLapPercent.ToString("0.00", CultureInfo.InvariantCulture) + "%/R");
        }

        private void ApplyOpponents(NativePlanAutomaticData data, bool fresh)
        {
            NativePlanOpponentStrategySnapshot opponents = data.OpponentStrategy;
            bool known = fresh && opponents != null && opponents.Known;
            Set("OpponentStrategyKnown", known);
            Set("OpponentStrategySameClass", known && opponents.SameClassFiltered);
            Set("OpponentTeams", known ? opponents.Teams : 0);
            Set("OpponentStops", known ? opponents.Stops : 0);
            Set("OpponentTyreKnownStops", known ? opponents.TyreKnownStops : 0);
            Set("OpponentNoTyreStops", known ? opponents.NoTyreStops : 0);
            Set("OpponentTwoTyreStops", known ? opponents.TwoTyreStops : 0);
            Set("OpponentFourTyreStops", known ? opponents.FourTyreStops : 0);
            Set("OpponentDriverSwapStops", known ? opponents.DriverSwapStops : 0);
            Set("OpponentPitWaveLap", known ? opponents.ExpectedPitWaveLap : 0);
            Set("OpponentPitWaveCars", known ? opponents.ExpectedPitWaveCars : 0);
            Set("OpponentMedianStopSeconds", known ? opponents.MedianStopSeconds : double.NaN);
            Set("OpponentMedianStintLaps", known ? opponents.MedianStintLaps : double.NaN);
            Set("OpponentStrategyConfidence", known ? opponents.Confidence : "LAAG");
            // A pit wave with cars in it is preferred as the message; otherwise the opponents' own
            // summary is shown.
            Set("OpponentStrategyRecommendation", !known ? "GEEN BETROUWBARE TEGENSTANDERDATA"
                : opponents.ExpectedPitWaveCars > 0 ? "PITGOLF R" + opponents.ExpectedPitWaveLap.ToString(CultureInfo.InvariantCulture) + " // " + opponents.ExpectedPitWaveCars.ToString(CultureInfo.InvariantCulture) + " AUTO'S // " + opponents.Confidence
                : opponents.Summary);
        }

        private void ApplyDriverTime(NativePlanAutomaticData data)
        {
            NativePlanDriverTimeSnapshot time = data.DriverTime;
            // Rules count only when the data is known, a rule is known and the required time is
            // finite.
            bool known = time != null && time.DataKnown;
            bool rules = known && time.RuleKnown && Finite(time.RequiredSeconds);
            Set("DriverTimeDataKnown", known);
            Set("DriverTimeRulesKnown", rules);
            Set("DriverTimeRequiredSeconds", rules ? time.RequiredSeconds : double.NaN);
            Set("DriverTimeRequiredSource", time == null ? "LMU REGEL NIET BESCHIKBAAR" : time.RequiredSource ?? string.Empty);
            Set("DriverTimeActiveName", known ? time.ActiveName ?? string.Empty : string.Empty);
            bool safe = true;
            double deficit = 0d;
            // All 16 slots are written each update; slots without a driver get empty values and do
            // not comply.
            for (int d = 0; d < 16; d++)
            {
                string p = "DriverTime" + (d + 1).ToString("00") + ".";
                NativePlanDriverTimeEntry entry = known && time.Drivers != null && d < time.Drivers.Length ? time.Drivers[d] : null;
                double plannedRemaining = entry == null ? 0d : PlannedRemainingSeconds(entry.Name);
                double projected = entry == null ? 0d : entry.DrivenSeconds + plannedRemaining;
                // Without known rules every present driver complies.
                bool compliant = entry != null && (!rules || projected >= time.RequiredSeconds);
                // The deficit is the largest shortfall: 3600 s required, 1800 s driven and 1200 s
                // planned give 3000 s projected and a 600 s deficit.
                if (entry != null && rules && !compliant) { safe = false; deficit = Math.Max(deficit, time.RequiredSeconds - projected); }
                Set(p + "Name", entry == null ? string.Empty : entry.Name ?? string.Empty);
                Set(p + "DrivenSeconds", entry == null ? 0d : entry.DrivenSeconds);
                Set(p + "PlannedRemainingSeconds", plannedRemaining);
                Set(p + "ProjectedSeconds", projected);
                Set(p + "Stints", entry == null ? 0 : entry.Stints);
                Set(p + "Active", entry != null && entry.Active);
                Set(p + "Compliant", compliant);
            }
            Set("DriverTimePlanSafe", !rules || safe);
            Set("DriverTimeNoSwapSafe", !rules || safe);
            Set("DriverTimePlanDeficitSeconds", deficit);
            Set("DriverTimeStatus", !known ? "RIJTIJD WORDT INGEMETEN" : !rules ? "RIJTIJDREGEL ONBEKEND" : safe ? "RIJTIJDPLAN VEILIG" : "RIJTIJD TEKORT " + Whole(deficit) + " S");
        }

        /// <summary>The planned seconds still to drive for one driver from the current stint on.</summary>
        private double PlannedRemainingSeconds(string driver)
        {
            double total = 0d;
            for (int i = Math.Max(0, currentIndex); i >= 0 && i < baseTimeline.Count; i++)
            {
                if (!string.Equals(baseTimeline[i].Driver, driver, StringComparison.OrdinalIgnoreCase)) continue;
                // The current stint contributes its live remaining time; during the pit phase it,
                // like every later stint, counts its full planned length. If
                // CurrentRemainingSeconds is not a number the sum turns NaN and the method returns
                // 0.
                total += i == currentIndex && !currentInPit ? Math.Max(0d, Num("CurrentRemainingSeconds")) : baseTimeline[i].End - baseTimeline[i].Start;
            }
            return Finite(total) ? total : 0d;
        }

        private void ApplyDriverComparison(NativePlanAutomaticData data, bool fresh)
        {
            NativePlanDriverComparisonSnapshot comparison = data.DriverComparison;
            bool known = comparison != null && comparison.Known;
            Set("DriverCompareKnown", known);
            Set("DriverCompareMeasuredDrivers", comparison == null ? 0 : comparison.MeasuredDrivers);
            Set("DriverCompareMinimumLaps", comparison == null ? 0 : comparison.MinimumLaps);
            Set("DriverCompareStatus", comparison == null ? "INMETEN" : comparison.Status ?? (known ? "COUREURS VERGELEKEN" : "INMETEN"));
            NativePlanDriverComparisonEntry best = null;
            // Six slots, the same number of entries the comparison snapshot carries at most.
            for (int d = 0; d < 6; d++)
            {
                string p = "DriverCompare" + (d + 1).ToString("00") + ".";
                NativePlanDriverComparisonEntry entry = comparison != null && comparison.Drivers != null && d < comparison.Drivers.Length ? comparison.Drivers[d] : null;
                Set(p + "Name", entry == null ? string.Empty : entry.Name ?? string.Empty);
                Set(p + "Samples", entry == null ? 0 : entry.Samples);
                Set(p + "Active", entry != null && entry.Active);
                Set(p + "PaceKnown", entry != null && entry.PaceKnown);
                Set(p + "PaceAdjusted", entry != null && entry.PaceAdjusted);
                Set(p + "AveragePaceSeconds", entry == null ? double.NaN : entry.AveragePaceSeconds);
                Set(p + "PaceDeltaSeconds", entry == null ? double.NaN : entry.PaceDeltaSeconds);
                Set(p + "ConsistencySeconds", entry == null ? double.NaN : entry.ConsistencySeconds);
                Set(p + "FuelKnown", entry != null && entry.FuelKnown);
                Set(p + "FuelPerLap", entry == null ? double.NaN : entry.FuelPerLap);
                Set(p + "TyreKnown", entry != null && entry.TyreKnown);
                Set(p + "TyreWearPerLap", entry == null ? double.NaN : entry.TyreWearPerLap);
                NativePlanDriverTimeEntry time = entry == null ? null : TimeEntry(data.DriverTime, entry.Name);
                Set(p + "DriverTimeKnown", time != null);
                Set(p + "DriverTimeActive", time != null && time.Active);
                Set(p + "DriverTimeStatus", time == null ? "ONBEKEND" : time.Active ? "RIJDT" : "WACHT");
                Set(p + "DrivenSeconds", time == null ? 0d : time.DrivenSeconds);
                Set(p + "Stints", time == null ? 0 : time.Stints);
                // The driving time still required, never below 0; NaN when the rule or the
                // driver's time entry is missing.
                Set(p + "DriverTimeRemainingSeconds", time == null || data.DriverTime == null || !Finite(data.DriverTime.RequiredSeconds) ? double.NaN : Math.Max(0d, data.DriverTime.RequiredSeconds - time.DrivenSeconds));
                // Only a driver who resolves to the plan's roster can become the pick, and only
                // with fresh telemetry.
                if (fresh && entry != null && entry.PaceKnown && Finite(entry.AveragePaceSeconds) && ResolveRosterDriver(entry.Name) != null &&
                    (best == null || entry.AveragePaceSeconds < best.AveragePaceSeconds)) best = entry;
            }
            // The fastest measured driver of the plan's roster is recommended for the next stint.
            bool recommend = fresh && comparison != null && comparison.MeasuredDrivers >= 2 && best != null;
            Set("DriverStrategyKnown", recommend);
            Set("DriverStrategyRecommendedDriver", recommend ? ResolveRosterDriver(best.Name) : string.Empty);
            Set("DriverStrategyReason", recommend ? "SNELSTE GEMETEN PACE " + LapClock(best.AveragePaceSeconds) : "COUREURKEUZE WORDT INGEMETEN");
        }

        private static NativePlanDriverTimeEntry TimeEntry(NativePlanDriverTimeSnapshot time, string name)
        {
            if (time == null || time.Drivers == null) return null;
            foreach (var entry in time.Drivers)
                if (entry != null && string.Equals((entry.Name ?? string.Empty).Trim(), (name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return entry;
            return null;
        }

        /// <summary>
        /// The repair time is LMU's; a gain is proven only with a measured pace loss from damage,
        /// which this data never carries, so the advice stays to show the time.
        /// </summary>
        private void ApplyDamage(NativePlanAutomaticData data, bool fresh)
        {
            bool damage = fresh && Finite(data.DamagePercent) && data.DamagePercent > 0d;
            // The repair time comes only from LMU's own estimate, and only when positive.
            double repair = fresh && data.LmuEstimateKnown && Finite(data.LmuEstimateDamageSeconds) && data.LmuEstimateDamageSeconds > 0d ? data.LmuEstimateDamageSeconds : double.NaN;
            Set("DamageKnown", damage);
            Set("DamagePercent", data.DamagePercent);
            Set("DamageRepairSeconds", repair);
            Set("DamageBreakEvenKnown", false);
            Set("DamageBreakEvenLaps", double.NaN);
            Set("DamageRepairWorthwhile", false);
            Set("DamageRepairRecommendation", !damage ? "GEEN SCHADE GEMETEN"
                : Finite(repair) ? "HERSTEL " + Whole(repair) + " S // WINST ONBEWEZEN" : "SCHADE " + Whole(data.DamagePercent) + "% // HERSTELTIJD ONBEKEND");
        }

        /// <summary>Measured use below LMU's expected use is a saving that stretches the range.</summary>
        private void ApplySavings(NativePlanAutomaticData data, bool fresh)
        {
            // The measured use is the live-trend average when known, otherwise the current per-lap
            // figure.
            double fuelUsed = data.LiveTrend != null && data.LiveTrend.FuelKnown ? data.LiveTrend.AverageFuelUsedLitres : data.FuelPerLap;
            bool fuelKnown = fresh && data.ExpectedFuelPerLapKnown && Finite(data.ExpectedFuelPerLapLitres) && data.ExpectedFuelPerLapLitres > 0d && Finite(fuelUsed) && fuelUsed > 0d;
            // Expected 3.0 L against 2.8 L used is a 0.2 L saving a lap; a saving of 0.01 or less
            // does not count as active.
            double fuelSaving = fuelKnown ? data.ExpectedFuelPerLapLitres - fuelUsed : double.NaN;
            Set("FuelSavingKnown", fuelKnown);
            Set("FuelSavingActive", fuelKnown && fuelSaving > 0.01d);
            Set("FuelSavingLitresPerLap", fuelKnown ? Math.Max(0d, fuelSaving) : double.NaN);
            // Extra laps are the range at the measured use minus the range at the expected use: 28
            // L gives 28 / 2.8 − 28 / 3.0 ≈ 0.67 laps.
            Set("FuelSavingExtraLaps", fuelKnown && fuelSaving > 0d && Finite(data.FuelLitres) ? data.FuelLitres / fuelUsed - data.FuelLitres / data.ExpectedFuelPerLapLitres : double.NaN);
            bool energyKnown = fresh && data.ExpectedVirtualEnergyPerLapKnown && Finite(data.ExpectedVirtualEnergyPerLapPercent) && data.ExpectedVirtualEnergyPerLapPercent > 0d && Finite(data.VirtualEnergyPerLap) && data.VirtualEnergyPerLap > 0d;
            double energySaving = energyKnown ? data.ExpectedVirtualEnergyPerLapPercent - data.VirtualEnergyPerLap : double.NaN;
            Set("EnergySavingKnown", energyKnown);
            Set("EnergySavingActive", energyKnown && energySaving > 0.01d);
            Set("EnergySavingPercentPerLap", energyKnown ? Math.Max(0d, energySaving) : double.NaN);
        }

        /// <summary>
        /// Compares the live trend with the expected use and pace; the first deviation past its
        /// threshold names the trigger for a new calculation. A safety car makes it conditional.
        /// </summary>
        private NativePlanStintBalanceResult ApplyLiveTrend(NativePlanAutomaticData data, bool fresh, double reference)
        {
            NativePlanLiveTrendSnapshot trend = fresh ? data.LiveTrend : null;
            // LMU's expected values are the baselines when known and positive, otherwise the
            // current fuel use and the pace model's wear.
            double fuelBase = data.ExpectedFuelPerLapKnown && Finite(data.ExpectedFuelPerLapLitres) && data.ExpectedFuelPerLapLitres > 0d ? data.ExpectedFuelPerLapLitres : data.FuelPerLap;
            double tyreBase = data.ExpectedTyreWearPerLapKnown && Finite(data.ExpectedTyreWearPerLapPercent) && data.ExpectedTyreWearPerLapPercent > 0d ? data.ExpectedTyreWearPerLapPercent : data.PaceModelTyreWearPerLap;
            bool fuelKnown = trend != null && trend.FuelKnown && Finite(trend.AverageFuelUsedLitres) && Finite(fuelBase) && fuelBase > 0d;
            bool paceKnown = trend != null && trend.PaceKnown && Finite(trend.AverageLapSeconds) && Finite(reference);
            bool tyreKnown = trend != null && trend.TyreKnown && Finite(trend.AverageTyreWearPercent) && Finite(tyreBase) && tyreBase > 0d;
            // Fuel and tyre deviations are percentages of the baseline: 3.15 L against 3.0 L is +5
            // %. Pace deviation is plain seconds against the reference lap.
            double fuelDeviation = fuelKnown ? 100d * (trend.AverageFuelUsedLitres - fuelBase) / fuelBase : double.NaN;
            double paceDeviation = paceKnown ? trend.AverageLapSeconds - reference : double.NaN;
            double tyreDeviation = tyreKnown ? 100d * (trend.AverageTyreWearPercent - tyreBase) / tyreBase : double.NaN;
            Set("LiveTrendSamples", trend == null ? 0 : trend.SampleCount);
            Set("LiveFuelDeviationKnown", fuelKnown);
            Set("LiveFuelDeviationPercent", fuelDeviation);
            Set("LivePaceDeviationKnown", paceKnown);
            Set("LivePaceDeviationSeconds", paceDeviation);
            Set("LiveTyreDeviationKnown", tyreKnown);
            Set("LiveTyreWearDeviationPercent", tyreDeviation);
            bool conditional = fresh && data.SafetyCarActive;
            // The first match names the trigger: stale data, then safety car, then fuel at 5 % or
            // more, tyres at 20 % or more, pace at 1.5 s or more.
            string trigger = !fresh ? "GEEN DATA" : conditional ? "SAFETY CAR"
                : fuelKnown && Math.Abs(fuelDeviation) >= 5d ? "FUEL"
                : tyreKnown && Math.Abs(tyreDeviation) >= 20d ? "BANDEN"
                : paceKnown && Math.Abs(paceDeviation) >= 1.5d ? "PACE" : "GEEN";
            Set("LiveRecalculationKnown", fresh);
            Set("LiveRecalculationTrigger", trigger);
            Set("LiveRecalculationConditional", conditional);
            Set("LiveRecalculationSummary", trigger == "GEEN" ? "VERBRUIK EN PACE BINNEN VERWACHTING" : trigger == "SAFETY CAR" ? "SAFETY CAR // ADVIES VOORWAARDELIJK" : "HERBEREKENING DOOR " + trigger);

            NativePlanStintBalanceResult balance = EvaluateStintBalance(trend, data.PaceModelRmseSeconds, fuelBase, tyreBase);
            Set("StintBalanceKnown", balance.Known);
            Set("StintBalanceActionRequired", balance.ActionRequired);
            Set("StintBalanceSamples", balance.Samples);
            Set("StintBalanceStatus", balance.Status);
            Set("StintBalancePaceStatus", balance.PaceStatus);
            Set("StintBalanceFuelStatus", balance.FuelStatus);
            Set("StintBalanceTyreStatus", balance.TyreStatus);
            Set("StintBalancePaceDeltaSeconds", balance.PaceDeltaSeconds);
            Set("StintBalanceFuelDeltaLitres", balance.FuelDeltaLitres);
            Set("StintBalanceTyreDeltaPercent", balance.TyreDeltaPercent);
            Set("StintBalanceMessage", balance.Message);
            return balance;
        }

        /// <summary>
        /// The coming stop's service time from LMU's own rules (or the learned pit model), with
        /// the differences of skipping tyres or the driver swap.
        /// </summary>
        private void ApplyDynamicStop(NativePlanAutomaticData data, bool fresh)
        {
            // These values come from Load's upcoming-stop fields.
            bool stop = Value(Prefix + "UpcomingStopKnown") is bool && (bool)Value(Prefix + "UpcomingStopKnown");
            int tyres = TyreCount(Value(Prefix + "UpcomingStopTyres") as string);
            string nextDriver = Value(Prefix + "UpcomingStopDriver") as string;
            // A swap is assumed when the next stint's driver differs from the current one,
            // ignoring case.
            bool swap = stop && !string.IsNullOrEmpty(nextDriver) && !string.Equals(nextDriver, Value(Prefix + "CurrentDriver") as string, StringComparison.OrdinalIgnoreCase);
            double nextStint = Num("UpcomingStopNextStintSeconds");
            double reference = Num("AutoReferenceLapSeconds");
            // Fuel and energy are sized for the next stint plus one lap: 2700 s at a 100 s
            // reference is 27 + 1 = 28 laps.
            double laps = Finite(nextStint) && nextStint > 0d && Finite(reference) && reference > 0d ? Math.Ceiling(nextStint / reference) + 1d : double.NaN;
            // Laps until the stop: a stop at 4000 s with 3700 s elapsed and a 100 s reference is 3
            // laps; 0 when any part is unknown.
            double lapsToStop = Finite(Num("UpcomingStopAt")) && Finite(raceElapsed) && Finite(reference) && reference > 0d ? Math.Max(0d, (Num("UpcomingStopAt") - raceElapsed) / reference) : 0d;
            // 30 L now minus 3 laps at 3 L a lap leaves 21 L at the stop, never below 0.
            double fuelAtStop = Finite(data.FuelLitres) && Finite(data.FuelPerLap) ? Math.Max(0d, data.FuelLitres - lapsToStop * data.FuelPerLap) : double.NaN;
            double fuelTarget = Finite(laps) && Finite(data.FuelPerLap) ? laps * data.FuelPerLap : double.NaN;
            // The fuel target never exceeds the tank: 28 laps at 3 L is 84 L, so 84 − 21 = 63 L is
            // added.
            if (Finite(fuelTarget) && Finite(data.MaxFuelLitres) && data.MaxFuelLitres > 0d) fuelTarget = Math.Min(fuelTarget, data.MaxFuelLitres);
            double fuelAdd = Finite(fuelTarget) && Finite(fuelAtStop) ? Math.Max(0d, fuelTarget - fuelAtStop) : double.NaN;
            double energyAtStop = Finite(data.VirtualEnergyPercent) && Finite(data.VirtualEnergyPerLap) ? Math.Max(0d, data.VirtualEnergyPercent - lapsToStop * data.VirtualEnergyPerLap) : double.NaN;
            // The energy target is capped at 100 %.
            double energyTarget = Finite(laps) && Finite(data.VirtualEnergyPerLap) ? Math.Min(100d, laps * data.VirtualEnergyPerLap) : double.NaN;
            double energyAdd = Finite(energyTarget) && Finite(energyAtStop) ? Math.Max(0d, energyTarget - energyAtStop) : double.NaN;
            double plan = double.NaN, full = double.NaN, noTyres = double.NaN, noSwap = double.NaN, uncertainty = double.NaN;
            // LMU's own service rules are preferred when they use virtual energy; the energy
            // refill is charged in proportion, e.g. a 60 s full fill adding 50 % costs 30 s.
            if (fresh && stop && data.LmuServiceRulesKnown && data.LmuServiceUsesVirtualEnergy && Finite(data.LmuVirtualEnergyFullFillSeconds) && Finite(energyAdd))
            {
                // Tyre time scales with the tyres changed, so two tyres cost half the four-tyre
                // time.
                double tyreSeconds = Finite(data.LmuFourTyreSeconds) ? data.LmuFourTyreSeconds * tyres / 4d : 0d;
                double swapSeconds = Finite(data.LmuDriverChangeSeconds) ? data.LmuDriverChangeSeconds : 0d;
                double resource = data.LmuVirtualEnergyFullFillSeconds * energyAdd / 100d;
                // The full-fill variant tops energy up to 100 % from the level expected at the
                // stop.
                double fullResource = Finite(energyAtStop) ? data.LmuVirtualEnergyFullFillSeconds * (100d - energyAtStop) / 100d : double.NaN;
                plan = LmuServiceSeconds(resource, tyreSeconds, swap ? swapSeconds : 0d, 0d, 0d, 0d, data.LmuResourceConcurrent, data.LmuTyreConcurrent, data.LmuDriverConcurrent, true, false, false);
                full = LmuServiceSeconds(fullResource, tyreSeconds, swap ? swapSeconds : 0d, 0d, 0d, 0d, data.LmuResourceConcurrent, data.LmuTyreConcurrent, data.LmuDriverConcurrent, true, false, false);
                noTyres = LmuServiceSeconds(resource, 0d, swap ? swapSeconds : 0d, 0d, 0d, 0d, data.LmuResourceConcurrent, data.LmuTyreConcurrent, data.LmuDriverConcurrent, true, false, false);
                noSwap = LmuServiceSeconds(resource, tyreSeconds, 0d, 0d, 0d, 0d, data.LmuResourceConcurrent, data.LmuTyreConcurrent, data.LmuDriverConcurrent, true, false, false);
                // Without a finite pit-model error, 2 s is taken as the uncertainty.
                uncertainty = Finite(data.PitModelRmseSeconds) ? data.PitModelRmseSeconds : 2d;
            }
            else if (fresh && stop && data.PitModelKnown && Finite(fuelAdd))
            {
                // The learned pit model is the fallback, with fuel litres instead of energy; other
                // tyre counts cost nothing.
                double tyreSeconds = tyres == 4 ? data.PitModelFourTyreSeconds : tyres == 2 ? data.PitModelTwoTyreSeconds : 0d;
                plan = PitServiceSeconds(data.PitModelBaseSeconds, data.PitModelRefuelLitresPerSecond, fuelAdd, tyreSeconds, data.PitModelDriverSwapSeconds, swap);
                full = Finite(fuelAtStop) && Finite(data.MaxFuelLitres) ? PitServiceSeconds(data.PitModelBaseSeconds, data.PitModelRefuelLitresPerSecond, Math.Max(0d, data.MaxFuelLitres - fuelAtStop), tyreSeconds, data.PitModelDriverSwapSeconds, swap) : double.NaN;
                noTyres = PitServiceSeconds(data.PitModelBaseSeconds, data.PitModelRefuelLitresPerSecond, fuelAdd, 0d, data.PitModelDriverSwapSeconds, swap);
                // The no-swap variant is the same stop with the driver change switched off.
                noSwap = PitServiceSeconds(data.PitModelBaseSeconds, data.PitModelRefuelLitresPerSecond, fuelAdd, tyreSeconds, data.PitModelDriverSwapSeconds, false);
                uncertainty = data.PitModelRmseSeconds;
            }
            // Only a positive plan time makes the stop known; every variant and delta is published
            // against it.
            bool known = Finite(plan) && plan > 0d;
            Set("DynamicStopKnown", known);
            Set("DynamicStopFuelAtStopLitres", fuelAtStop);
            Set("DynamicStopTargetFuelLitres", fuelTarget);
            Set("DynamicStopFuelAddLitres", fuelAdd);
            Set("DynamicStopEnergyAtStopPercent", energyAtStop);
            Set("DynamicStopTargetEnergyPercent", energyTarget);
            Set("DynamicStopEnergyAddPercent", energyAdd);
            Set("DynamicStopPlanSeconds", known ? plan : double.NaN);
            Set("DynamicStopUncertaintySeconds", known && Finite(uncertainty) ? Math.Max(0d, uncertainty) : double.NaN);
            Set("DynamicStopFullFuelSeconds", known ? full : double.NaN);
            Set("DynamicStopFullFuelDeltaSeconds", known && Finite(full) ? full - plan : double.NaN);
            Set("DynamicStopNoTyresSeconds", known ? noTyres : double.NaN);
            Set("DynamicStopNoTyresDeltaSeconds", known && Finite(noTyres) ? noTyres - plan : double.NaN);
            Set("DynamicStopNoSwapSeconds", known ? noSwap : double.NaN);
            Set("DynamicStopNoSwapDeltaSeconds", known && Finite(noSwap) ? noSwap - plan : double.NaN);
        }

        /// <summary>
        /// Traffic at the pit exit is judged only within ten minutes of the coming stop and only
        /// with a verified, current net pit loss.
        /// </summary>
        private void ApplyPitTraffic(NativePlanAutomaticData data, bool race, double reference)
        {
            // Without a live clock raceElapsed is NaN, so the stop never counts as near.
            double untilStop = Num("UpcomingStopAt") - raceElapsed;
            bool near = race && live && !currentInPit && Finite(untilStop) && untilStop >= 0d && untilStop <= 600d;
            // The loss basis is evaluated for the current stint's stop number.
            int stopNumber = Convert.ToInt32(Value(Prefix + "UpcomingStopStintNumber") ?? 0, CultureInfo.InvariantCulture);
            StrategyPitLossResult loss = near ? PlannerPitLossBasis.Evaluate(data, stopNumber, DateTime.UtcNow) : null;
            bool lossKnown = loss != null && loss.Known && Finite(loss.NetLossSeconds) && loss.NetLossSeconds > 0d;
            bool trafficFresh = Finite(data.TrafficAgeSeconds) && data.TrafficAgeSeconds >= 0d && data.TrafficAgeSeconds <= 3d;
            // An empty result (Known false) is published unless there is a positive net loss and
            // traffic data at most 3 s old.
            NativePlanTrafficResult traffic = lossKnown && trafficFresh ? EvaluateTrafficWindow(data.Traffic, loss.NetLossSeconds, reference) : new NativePlanTrafficResult();
            if (traffic.Known)
            {
                // A typed net basis without a measured pit-lane passage gives a low-confidence estimate only.
                traffic.Confidence = "LAAG";
                // The text is rebuilt after the override so it carries the lowered confidence.
                traffic.Recommendation = "VERKEERSRAMING";
                traffic.Message = TrafficMessage(traffic);
            }
            Set("PitLossKnown", lossKnown);
            Set("PitLossSeconds", lossKnown ? loss.NetLossSeconds : double.NaN);
            Set("PitLossUncertaintySeconds", lossKnown ? loss.UncertaintySeconds : double.NaN);
            Set("PitLossStatus", loss == null ? "GEEN STOP IN ZICHT" : loss.Status);
            Set("PitTrafficKnown", traffic.Known);
            // The status names the first missing condition: a stop in range, then a known loss,
            // then fresh traffic data.
            Set("PitTrafficStatus", traffic.Known ? "VERKEER INGESCHAT" : !near ? "GEEN STOP IN ZICHT" : !lossKnown ? "NETTO PITVERLIES ONBEKEND" : "VERKEERSDATA VEROUDERD");
            Set("PitTrafficRecommendation", traffic.Recommendation);
            Set("PitTrafficRisk", traffic.Risk);
            Set("PitTrafficConfidence", traffic.Confidence);
            Set("PitTrafficWindowOffsetLaps", traffic.WindowOffsetLaps);
            // An unknown projection is published as NaN instead of the default position.
            Set("PitTrafficProjectedPosition", traffic.Known ? (object)traffic.ProjectedPosition : double.NaN);
            Set("PitTrafficCarsWithinFiveSeconds", traffic.CarsWithinFiveSeconds);
            Set("PitTrafficPittingCars", traffic.PittingCars);
            Set("PitTrafficGapAheadSeconds", traffic.GapAheadSeconds);
            Set("PitTrafficGapBehindSeconds", traffic.GapBehindSeconds);
            Set("PitTrafficPitLossSeconds", lossKnown ? loss.NetLossSeconds : double.NaN);
            Set("PitTrafficMessage", traffic.Message);
        }

        /// <summary>
        /// Plan fit, the suggested stints, the A/B/C options with their race-flow scan, the
        /// confidence and decision margin, and the replan proposal.
        /// </summary>
        private void ApplyStrategy(NativePlanAutomaticData data, bool fresh, bool race, double raceRemaining, double reference, NativePlanStintBalanceResult balance)
        {
            bool ready = Value(Prefix + "StrategyInputsReady") is bool && (bool)Value(Prefix + "StrategyInputsReady");
            double planRemaining = Num("PlanRemainingSeconds");
            int count = Convert.ToInt32(Value(Prefix + "Count") ?? 0, CultureInfo.InvariantCulture);
            // Stops left in the plan: 5 stints with current index 1 leave 3 stops.
            int plannedStops = Math.Max(0, count - Math.Max(0, currentIndex) - 1);
            double range = Num("AutoRangeLaps");
            bool fit = ready && race && Finite(raceRemaining) && Finite(planRemaining);
            // Positive means the plan runs longer than the race; both sides must be known in a
            // race with complete data.
            double difference = fit ? planRemaining - raceRemaining : double.NaN;
            // A stint lasts as long as the fuel/energy range allows, one lap kept in reserve.
            double fullRange = Finite(data.MaxFuelLitres) && Finite(data.FuelPerLap) && data.FuelPerLap > 0d ? data.MaxFuelLitres / data.FuelPerLap : range;
            // Energy can shorten the stint range: 90 L at 3 L a lap is 30 laps, but 3.5 % energy a
            // lap allows only about 28.6.
            if (Finite(data.VirtualEnergyPerLap) && data.VirtualEnergyPerLap > 0d) fullRange = Finite(fullRange) ? Math.Min(fullRange, 100d / data.VirtualEnergyPerLap) : 100d / data.VirtualEnergyPerLap;
            // One lap is kept back and at least one lap is allowed: a range of 28.6 laps gives
            // 27-lap stints.
            int stintLaps = ready && Finite(fullRange) ? Math.Max(1, (int)Math.Floor(fullRange) - 1) : 0;
            double stintSeconds = stintLaps > 0 && Finite(reference) ? stintLaps * reference : double.NaN;
            int lapsLeft = Finite(raceRemaining) && Finite(reference) && reference > 0d ? (int)Math.Ceiling(raceRemaining / reference) : 0;
            // The laps beyond the current range are split into full stints, plus the current one:
            // 80 laps left with a range of 8.3 leave 72 / 27 → 3 more stints, so 4 stints and 3
            // stops.
            int stintCount = stintLaps > 0 && lapsLeft > 0 ? Math.Max(1, (int)Math.Ceiling(Math.Max(0d, lapsLeft - (Finite(range) ? Math.Floor(range) : 0d)) / stintLaps) + 1) : 0;
            int suggestedStops = Math.Max(0, stintCount - 1);
            Set("PlanDifferenceSeconds", difference);
            // The plan fits when it is within 120 s of the race either way.
            Set("PlanFitsRace", fit && Math.Abs(difference) <= 120d);
            Set("SuggestedStintSeconds", stintSeconds);
            Set("SuggestedStintLaps", stintLaps);
            Set("SuggestedStintCount", stintCount);
            Set("SuggestedRemainingStops", suggestedStops);

            // Strategy options: the plan as it stands (A), skipping tyres at each stop (B) and
            // the suggested stop count (C); each finish time carries the service of its stops.
            double service = Finite(Num("DynamicStopPlanSeconds")) ? Num("DynamicStopPlanSeconds") : Num("UpcomingStopPitSeconds");
            // The service time is the dynamic stop estimate when known, else the plan's pit
            // seconds; the uncertainty per stop falls back to 5 s.
            double uncertainty = Finite(Num("DynamicStopUncertaintySeconds")) ? Num("DynamicStopUncertaintySeconds") : 5d;
            double noTyres = Num("DynamicStopNoTyresSeconds");
            var candidates = new List<NativePlanStrategyOption>();
            bool constraints = Value(Prefix + "DriverTimeRulesKnown") is bool && (bool)Value(Prefix + "DriverTimeRulesKnown");
            // An unset plan-safety value counts as safe.
            bool planSafe = !(Value(Prefix + "DriverTimePlanSafe") is bool) || (bool)Value(Prefix + "DriverTimePlanSafe");
            // The confidence is built from seven known-flags, the pace model's quality and the
            // constraint and safety-car state.
            int confidencePercent = CalculateStrategyConfidencePercent(fresh, data.TelemetryAgeSeconds,
                CountKnown("AutoFuelKnown", "AutoEnergyKnown", "AutoTyreKnown", "AutoReferenceLapKnown", "AutoRaceClockKnown", "PitModelKnown", "PaceModelKnown"),
                7, data.PaceModelConfidence, data.PaceModelSamples, data.PaceModelRmseSeconds, 10d, constraints, fresh && data.SafetyCarActive);
            // Options are built only when the plan can be compared with the race and a service
            // time is known.
            if (fit && Finite(service) && service >= 0d)
            {
                double tyreWear = Finite(data.PaceModelTyreWearPerLap) ? data.PaceModelTyreWearPerLap : 0d;
                // Skipping tyres is charged half of the wear cost over the remaining laps: 0.05 s
                // per % × 1.5 % a lap × 80 laps / 2 = 3 s.
                double tyreCost = Finite(data.PaceModelTyreSecondsPerPercentUsed) ? data.PaceModelTyreSecondsPerPercentUsed * tyreWear * Math.Max(1, lapsLeft) / 2d : 0d;
                // The plan's finish is the remaining race time plus its stops' service; its
                // uncertainty grows per stop, counting at least one.
                candidates.Add(new NativePlanStrategyOption { Code = "PLAN", Stops = plannedStops, Service = "PLAN", Safe = planSafe, FinishSeconds = raceRemaining + plannedStops * service, UncertaintySeconds = uncertainty * Math.Max(1, plannedStops), ConfidencePercent = confidencePercent, Risk = "LAAG" });
                // Option B exists only with a known no-tyre service time and at least one stop
                // left.
                if (Finite(noTyres) && plannedStops > 0)
                    candidates.Add(new NativePlanStrategyOption { Code = "GEEN BANDEN", Stops = plannedStops, Service = "ZONDER BANDEN", Safe = planSafe, FinishSeconds = raceRemaining + plannedStops * noTyres + tyreCost, UncertaintySeconds = uncertainty * Math.Max(1, plannedStops) + tyreCost / 2d, ConfidencePercent = Math.Max(1, confidencePercent - 10), Risk = "MIDDEL" });
                // Option C exists only when the calculated stop count differs from the plan.
                if (stintCount > 0 && suggestedStops != plannedStops)
                    candidates.Add(new NativePlanStrategyOption { Code = suggestedStops.ToString(CultureInfo.InvariantCulture) + " STOPS", Stops = suggestedStops, Service = "BEREKEND", Safe = planSafe, FinishSeconds = raceRemaining + suggestedStops * service, UncertaintySeconds = uncertainty * Math.Max(1, suggestedStops), ConfidencePercent = Math.Max(1, confidencePercent - 5), Risk = suggestedStops < plannedStops ? "MIDDEL" : "LAAG" });
            }
            NativePlanStrategyOption[] ranked = RankSafeStrategyOptions(candidates.ToArray());
            // All three letters are reset first, so options that no longer exist do not linger.
            foreach (string letter in new[] { "A", "B", "C" }) Set("StrategyOption" + letter + "Known", false);
            double mainFinish = ranked.Length > 0 ? ranked[0].FinishSeconds : double.NaN;
            // Letters follow the ranking, with each finish compared to the top option's.
            for (int i = 0; i < ranked.Length && i < 3; i++) SetStrategyOption(((char)('A' + i)).ToString(), ranked[i], mainFinish);
            var texts = new List<string>();
            for (int i = 0; i < ranked.Length && i < 3; i++) texts.Add(StrategyOptionText(((char)('A' + i)).ToString(), ranked[i], mainFinish));
            Set("StrategyAlternativesKnown", ranked.Length >= 2);
            Set("StrategyAlternativeCount", ranked.Length);
            Set("StrategyAlternativesText", string.Join(Environment.NewLine, texts.ToArray()));
            // 400 runs, seeded from track, vehicle, current lap and planned stops.
            NativePlanScenarioResult scan = RunRaceFlowScan(ranked, 400, StableScenarioSeed(data.TrackKey, data.VehicleKey, data.CurrentLap, plannedStops), 0d);
            Set("RaceFlowScanKnown", scan.Known);
            Set("RaceFlowScanRuns", scan.Runs);
            Set("RaceFlowScanBestCode", scan.BestCode);
            int bestIndex = -1;
            // An option ranked beyond the third has no letter, so the best letter stays empty.
            for (int i = 0; i < ranked.Length; i++) if (ranked[i].Code == scan.BestCode) bestIndex = i;
            Set("RaceFlowScanBestLetter", bestIndex >= 0 && bestIndex < 3 ? ((char)('A' + bestIndex)).ToString() : string.Empty);
            Set("RaceFlowScanBestWinPercent", scan.BestWinPercent);
            Set("RaceFlowScanAdvantagePercent", scan.AdvantagePercent);
            Set("RaceFlowScanStrength", scan.Strength);
            Set("RaceFlowScanMessage", scan.Message);
            Set("RaceFlowScanCaveat", scan.Known ? "MODEL // GEEN GARANTIE" : "TE WEINIG VEILIGE OPTIES");
            for (int i = 0; i < 3; i++)
                Set("RaceFlowScanOption" + ((char)('A' + i)).ToString() + "WinPercent", i < scan.Chances.Length ? scan.Chances[i].WinPercent : 0d);

            string label = ConfidenceLabel(confidencePercent);
            Set("StrategyConfidencePercent", confidencePercent);
            Set("StrategyConfidenceLabel", label);
            Set("StrategyConfidenceReason", !fresh ? "GEEN ACTUELE TELEMETRIE" : data.SafetyCarActive ? "SAFETY CAR" : ready ? "GEMETEN DATA" : "DATA ONVOLLEDIG");
            // The finish-time gap between the two best options, also published as the expected
            // gain.
            double nearest = ranked.Length >= 2 ? ranked[1].FinishSeconds - ranked[0].FinishSeconds : double.NaN;
            // A decision is pending while a live plan has a stop ahead and the car is out of the
            // pit.
            bool pending = race && live && !currentInPit;
            NativePlanDecisionMarginResult margin = NativePlanView.EvaluateDecisionMargin(confidencePercent, ranked.Length >= 2, scan.Known, scan.BestWinPercent, scan.AdvantagePercent, scan.Strength,
                ranked.Length > 0 ? ranked[0].UncertaintySeconds : double.NaN, nearest, false, "ONBEKEND", constraints, planSafe, balance.ActionRequired, fresh && data.SafetyCarActive, pending);
            Set("DecisionMarginKnown", margin.Known);
            Set("DecisionMarginScore", margin.Score);
            Set("DecisionMarginLevel", margin.Level);
            Set("DecisionMarginReason", margin.Reason);
            Set("DecisionMarginMessage", margin.Message);
            Set("ActionRequired", margin.ActionRequired);
            Set("ActionUrgent", margin.Urgent);
            Set("ActionFingerprint", margin.ActionRequired ? margin.Level + "|" + margin.Reason : string.Empty);

            // Replan: only in a race with complete data, outside the pit lane; without stints the
            // first base plan is proposed.
            bool replan = race && !data.InPitLane && !currentInPit && ready && stintCount > 0 && (live || count == 0);
            // The measured fastest driver is proposed first, else the plan's next driver.
            string nextDriver = Value(Prefix + "DriverStrategyRecommendedDriver") as string;
            if (string.IsNullOrEmpty(nextDriver)) nextDriver = Value(Prefix + "NextDriver") as string ?? string.Empty;
            string tyres = Value(Prefix + "UpcomingStopTyres") as string ?? "none";
            string actualDriver = ResolveRosterDriver(data.ActualDriver);
            double stintLeft = Num("CurrentRemainingSeconds");
            // The first matching reason wins. The range check compares seconds: 8 laps at 100 s is
            // 800 s, which is short of 1200 s left in the stint.
            string reason = !replan ? string.Empty
                : count == 0 ? "EERSTE BASISPLAN"
                : !planSafe ? "RIJTIJDPLAN TEKORT"
                : Finite(range) && Finite(reference) && Finite(stintLeft) && range * reference < stintLeft ? "BEREIK KORTER DAN STINT"
                : Finite(difference) && difference < -120d ? "VERVOLGSTINT ONTBREEKT"
                : actualDriver != null && !string.Equals(actualDriver, Value(Prefix + "CurrentDriver") as string, StringComparison.OrdinalIgnoreCase) ? "COUREUR WIJKT AF"
                : suggestedStops != plannedStops ? "STOPAANTAL WIJKT AF"
                : "PLAN PAST";
            // A replan without any deviation only confirms the plan.
            bool proposal = replan && reason != "PLAN PAST";
            Set("ReplanAvailable", replan);
            Set("ReplanStatus", replan ? (proposal ? "NIEUW PLANVOORSTEL" : "PLAN PAST") : !race ? "GEEN RACE" : data.InPitLane || currentInPit ? "IN PITSTRAAT" : "WACHT OP DATA");
            Set("ReplanReason", reason);
            Set("ReplanConfidence", label);
            Set("ReplanConstraintsKnown", constraints);
            Set("ReplanSafe", planSafe);
            Set("ReplanPlannedStops", plannedStops);
            Set("ReplanSuggestedStops", replan ? suggestedStops : plannedStops);
            Set("ReplanSuggestedStintLaps", stintLaps);
            Set("ReplanSuggestedStintSeconds", stintSeconds);
            Set("ReplanSuggestedPitSeconds", service);
            Set("ReplanTargetFuelLitres", Num("DynamicStopTargetFuelLitres"));
            Set("ReplanTargetEnergyPercent", Num("DynamicStopTargetEnergyPercent"));
            Set("ReplanSuggestedNextDriver", nextDriver);
            Set("ReplanSuggestedTyres", tyres);
            Set("ReplanScheduleDeltaSeconds", difference);
            Set("ReplanPitDeltaSeconds", Finite(service) ? service - Num("UpcomingStopPitSeconds") : double.NaN);
            Set("ReplanProvenGainSeconds", 0d);
            Set("ReplanUncertaintySeconds", uncertainty);
            Set("ReplanProposalMain", replan ? suggestedStops.ToString(CultureInfo.InvariantCulture) + " STOPS // " + stintLaps.ToString(CultureInfo.InvariantCulture) + " RONDEN" : string.Empty);
            Set("ReplanProposalService", replan && Finite(service) ? Whole(service) + " S // " + tyres.ToUpperInvariant() : string.Empty);
            Set("ReplanProposalVisible", proposal);
            // A proposal can be applied only while the driving-time plan is safe.
            Set("ReplanCanApply", proposal && planSafe);
            Set("ReplanActionStatus", string.Empty);
            Set("ReplanMessage", replan ? "ADVIES: " + suggestedStops.ToString(CultureInfo.InvariantCulture) + " STOPS" : "GEEN HERPLAN");
            Set("AdviceAvailable", replan);
            Set("AdviceConfidence", label);
            Set("AdviceMessage", proposal ? reason + " // NIEUW PLANVOORSTEL" : replan ? "PLAN AANHOUDEN" : "GEEN ADVIES");
            Set("AdviceExpectedGainSeconds", ranked.Length >= 2 ? nearest : double.NaN);
            Set("AdviceUncertaintyDisplaySeconds", ranked.Length > 0 ? ranked[0].UncertaintySeconds : double.NaN);
            Set("AdviceReasonDisplay", margin.Known ? margin.Reason : string.Empty);
            Set("AdviceRiskDisplay", margin.Known ? margin.Level : string.Empty);
            Set("AdviceValueProven", false);
            Set("AdviceFeasibilityCorrection", false);
            Set("AdviceWeatherBlocked", Value(Prefix + "WeatherTransitionRisk") is bool && (bool)Value(Prefix + "WeatherTransitionRisk"));
        }

        private int CountKnown(params string[] names)
        {
            int count = 0;
            // Only entries that hold true as a bool count; missing or other values count as
            // unknown.
            foreach (string name in names) if (Value(Prefix + name) is bool && (bool)Value(Prefix + name)) count++;
            return count;
        }

        /// <summary>The race report at the finish, with the advice taken and the class places gained.</summary>
        private void ApplyRaceReport(NativePlanAutomaticData data)
        {
            NativePlanRaceReportSnapshot report = data.RaceReport ?? new NativePlanRaceReportSnapshot();
            // The report shows only when it is ready and the race is finished.
            bool ready = report.Ready && data.RaceFinished;
            Set("RaceReportReady", ready);
            Set("RaceReportDataKnown", report.DataKnown);
            Set("RaceReportCleanLaps", report.CleanLaps);
            Set("RaceReportPitStops", report.PitStops);
            Set("RaceReportPlannedStops", report.PlannedStops);
            // The difference is computed here from the stop counts rather than taken from the
            // report.
            Set("RaceReportStopDifference", report.PitStops - report.PlannedStops);
            Set("RaceReportPositionKnown", report.PositionKnown);
            Set("RaceReportPosition", report.Position);
            Set("RaceReportClassPositionKnown", report.ClassPositionKnown);
            Set("RaceReportClassPosition", report.ClassPosition);
            Set("RaceReportPaceKnown", report.PaceKnown);
            Set("RaceReportAverageLapSeconds", report.AverageLapSeconds);
            Set("RaceReportBestLapSeconds", report.BestLapSeconds);
            Set("RaceReportConsistencySeconds", report.ConsistencySeconds);
            Set("RaceReportFuelKnown", report.FuelKnown);
            Set("RaceReportAverageFuelPerLap", report.AverageFuelPerLap);
            Set("RaceReportTyreKnown", report.TyreKnown);
            Set("RaceReportAverageTyreWearPerLap", report.AverageTyreWearPerLap);
            Set("RaceReportPitDeltaKnown", report.PitDeltaKnown);
            Set("RaceReportPitComparedStops", report.PitComparedStops);
            Set("RaceReportTotalPitDeltaSeconds", report.TotalPitDeltaSeconds);
            Set("RaceReportTrafficKnown", report.TrafficKnown);
            Set("RaceReportTrafficLaps", report.TrafficLaps);
            Set("RaceReportClearLaps", report.ClearLaps);
            Set("RaceReportEstimatedTrafficLossSeconds", report.EstimatedTrafficLossSeconds);
            Set("RaceReportScheduleDeltaKnown", report.ScheduleDeltaKnown);
            Set("RaceReportScheduleDeltaSeconds", report.ScheduleDeltaSeconds);
            Set("RaceReportSummary", !ready ? "RACEVERSLAG NA DE FINISH" : report.CleanLaps.ToString(CultureInfo.InvariantCulture) + " SCHONE RONDEN" + (report.ClassPositionKnown ? " // KLASSE P" + report.ClassPosition.ToString(CultureInfo.InvariantCulture) : string.Empty));
            Set("RaceReportPitSummary", !ready ? string.Empty : report.PitStops.ToString(CultureInfo.InvariantCulture) + " STOPS // GEPLAND " + report.PlannedStops.ToString(CultureInfo.InvariantCulture));
            Set("RaceReportPerformanceSummary", !ready || !report.PaceKnown ? string.Empty : "GEM. " + LapClock(report.AverageLapSeconds) + " // BESTE " + LapClock(report.BestLapSeconds));
            Set("RaceReportTrafficSummary", !ready || !report.TrafficKnown ? string.Empty : "VERKEER ~" + Whole(report.EstimatedTrafficLossSeconds) + " S");
            bool gainKnown = ready && report.ClassPositionKnown && report.ClassPosition > 0 && data.AdviceStartClassPosition > 0;
            // Positive means places gained: from class P5 at the advice start to P3 at the finish
            // is +2.
            int gain = gainKnown ? data.AdviceStartClassPosition - report.ClassPosition : 0;
            Set("RaceReportAdvicePositionKnown", gainKnown);
            Set("RaceReportAdvicePositionGain", gain);
            Set("RaceReportAdviceSummary", !ready ? string.Empty : data.AdviceAcceptedThisRace.ToString(CultureInfo.InvariantCulture) + " ADVIES OVERGENOMEN // " + data.AdviceRejectedThisRace.ToString(CultureInfo.InvariantCulture) + " AFGEWEZEN" + (gainKnown ? " // KLASSE " + (gain >= 0 ? "+" : string.Empty) + gain.ToString(CultureInfo.InvariantCulture) : string.Empty));
        }

        /// <summary>
        /// Rounds to whole seconds with Math.Round's default rounding to even (2.5 gives 2); NaN or
        /// infinity shows as --.
        /// </summary>
        private static string Whole(double value) { return Finite(value) ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture) : "--"; }
    }

    /// <summary>One stint of the plan with its planned place on the race clock.</summary>
    internal sealed class PlanStint
    {
        /// <summary>
        /// Start and End are seconds from the plan start without live shift; End is the pit entry.
        /// </summary>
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
        /// <summary>
        /// Box-Muller produces two normal numbers per draw; the second is kept here and returned by
        /// the next call.
        /// </summary>
        private double spare = double.NaN;

        public ScenarioRandom(int seed) { random = new Random(seed); }

        /// <summary>A number in [0, 1).</summary>
        public double Unit() { return random.NextDouble(); }

        /// <summary>A standard normal number (Box-Muller).</summary>
        public double Normal()
        {
            if (!double.IsNaN(spare)) { double value = spare; spare = double.NaN; return value; }
            // u1 lies in (0, 1], so the logarithm never gets 0.
            double u1 = 1d - random.NextDouble(), u2 = random.NextDouble();
            double radius = Math.Sqrt(-2d * Math.Log(u1));
            spare = radius * Math.Sin(2d * Math.PI * u2);
            return radius * Math.Cos(2d * Math.PI * u2);
        }
    }
}
