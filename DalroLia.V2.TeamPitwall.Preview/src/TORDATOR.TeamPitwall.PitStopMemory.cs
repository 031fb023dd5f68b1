/*
 * Keeps a per-track, per-vehicle history of pit stops, LMU service stops, damage repairs, lap
 * pace, brake zones and race strategy reports in one JSON file, and turns that history into a
 * PitStopMemorySnapshot of medians, fitted models and confidence labels. The whole document is
 * loaded once by the constructor and then mutated in memory. Each Record method follows the same
 * path: normalize the keys, reject out-of-range input by returning the current summary, find or
 * create the profile, append or merge a sample, trim the lists, write the file through a staging
 * copy, and summarize. Lookup and the static Summarize only read. Summarize combines the summaries
 * and model fits into one snapshot, so a profile with only some kinds of data still yields the
 * parts it can.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Compact atomic reference memory keyed by track and vehicle.
    /// The local file is not a network contract and raw entrant data is not stored.
    /// </summary>
    internal sealed class PitStopMemoryStore
    {
        /// <summary>
        /// Base name for the three files in the configuration directory: the main file, the ".bak"
        /// copy kept by File.Replace and the ".new" staging file.
        /// </summary>
        internal const string FileName = "pit-stop-memory.json";
        /// <summary>
        /// One mebibyte cap. Read checks it against the file length and Save against the encoded
        /// byte count, and the serializer's character limit reuses it.
        /// </summary>
        private const int MaximumFileBytes = 1024 * 1024;
        /// <summary>
        /// When a Record call pushes the count above this, profiles whose newest sample is oldest
        /// are evicted until the count fits again.
        /// </summary>
        private const int MaximumProfiles = 60;
        /// <summary>
        /// Cap for the pit, damage-repair and strategy lists. LMU service samples are capped at 40,
        /// pace samples at 80 and brake zones at 12, each inline where they are trimmed.
        /// </summary>
        private const int MaximumSamplesPerProfile = 20;
        /// <summary>
        /// One serializer serves both Read and Save. The recursion limit bounds nesting when
        /// parsing, and the stored shape goes only from document to profile list to profile to
        /// sample list to sample.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer
        {
            MaxJsonLength = MaximumFileBytes,
            RecursionLimit = 8
        };
        /// <summary>
        /// Full path of the main file, resolved once through SafeChild so it cannot leave the
        /// configuration directory.
        /// </summary>
        private readonly string file;
        /// <summary>
        /// Full path of the backup that File.Replace writes in Save. Read falls back to it when the
        /// main file cannot be used.
        /// </summary>
        private readonly string backup;
        /// <summary>
        /// The only in-memory copy of the history. It is assigned only in the constructor and is
        /// non-null afterwards, and every Record call mutates it before Save writes it out.
        /// </summary>
        private MemoryDocument document;

        /// <summary>
        /// Throws ArgumentException for a null or blank directory. SafeChild throws
        /// InvalidDataException if a derived path would escape the directory. A missing or
        /// unreadable file does not throw, because Read returns null for it.
        /// </summary>
        internal PitStopMemoryStore(string configurationDirectory)
        {
            if (string.IsNullOrWhiteSpace(configurationDirectory))
            {
                throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.", "configurationDirectory");
            }

            string directory = Path.GetFullPath(configurationDirectory);
            file = SafeChild(directory, FileName);
            backup = SafeChild(directory, FileName + ".bak");
            // Load order is main file, then backup, then a fresh schema-1 document with an empty
            // profile list. A corrupt main file therefore falls back to the copy from the previous
            // save instead of erasing history.
            document = Read(file) ?? Read(backup) ?? new MemoryDocument
            {
                SchemaVersion = 1,
                Profiles = new List<MemoryProfile>()
            };
        }

        /// <summary>
        /// Read-only. Find normalizes the keys itself, so blank, over-long or unknown keys give the
        /// snapshot that Summarize returns for a null profile.
        /// </summary>
        internal PitStopMemorySnapshot Lookup(string trackKey, string vehicleKey)
        {
            return Summarize(Find(trackKey, vehicleKey));
        }

        /// <summary>
        /// Records one pit stop. Only a finite duration from 10 to 900 seconds is stored. The fuel,
        /// tyre and driver-swap details are stored with flags that let FitDynamicModel skip samples
        /// with unknown parts.
        /// </summary>
        internal PitStopMemorySnapshot Record(
            string trackKey,
            string vehicleKey,
            double pitSeconds,
            double fuelAddedLitres,
            bool fuelKnown,
            string tyres,
            bool driverSwapKnown,
            bool driverSwap,
            long recordedUtcTicks)
        {
            string track = Key(trackKey);
            string vehicle = VehicleKey(vehicleKey);
            // The same bounds are checked again when Summarize reads the file, so a hand-edited
            // value outside them is ignored rather than trusted.
            if (track == null || vehicle == null || !Finite(pitSeconds) || pitSeconds < 10 || pitSeconds > 900)
            {
                // Rejected input changes nothing and does not touch the file. The caller still
                // receives the existing summary for these keys.
                return Lookup(trackKey, vehicleKey);
            }

            MemoryProfile profile = Find(track, vehicle);
            if (profile == null)
            {
                // A new profile goes to the end of the list. The trimming below chooses by sample
                // age, not by position, so it can still be kept.
                profile = new MemoryProfile
                {
                    TrackKey = track,
                    VehicleKey = vehicle,
                    Samples = new List<MemorySample>()
                };
                document.Profiles.Add(profile);
            }

            // Profiles loaded from disk may lack this list, so it is created on demand.
            if (profile.Samples == null)
            {
                profile.Samples = new List<MemorySample>();
            }

            // FuelKnown and FuelAddedLitres are decided separately. For example, -3 litres gives
            // FuelKnown false and 0 stored, while 620 litres gives FuelKnown false but 620 stored.
            // Readers of the file therefore rely on the flag. DriverSwap is forced to false when
            // the swap is not known, and non-positive ticks are replaced by the current UTC time.
            profile.Samples.Add(new MemorySample
            {
                PitSeconds = Math.Round(pitSeconds, 2),
                FuelKnown = fuelKnown && Finite(fuelAddedLitres) && fuelAddedLitres >= 0 && fuelAddedLitres <= 500,
                FuelAddedLitres = fuelKnown && Finite(fuelAddedLitres) ? Math.Round(Math.Max(0, fuelAddedLitres), 2) : 0,
                Tyres = Tyres(tyres),
                DriverSwapKnown = driverSwapKnown,
                DriverSwap = driverSwapKnown && driverSwap,
                RecordedUtcTicks = recordedUtcTicks > 0 ? recordedUtcTicks : DateTime.UtcNow.Ticks
            });
            // Samples are appended in call order, so removing index 0 drops the earliest recorded
            // ones and keeps the latest 20.
            while (profile.Samples.Count > MaximumSamplesPerProfile)
            {
                profile.Samples.RemoveAt(0);
            }

            // Evicts the profile whose newest sample across all six lists has the smallest ticks.
            // On ties the earlier profile in the list goes first, and a profile with no samples
            // counts as 0 and is evicted first.
            while (document.Profiles.Count > MaximumProfiles)
            {
                int oldest = 0;
                long oldestTicks = Newest(document.Profiles[0]);
                for (int i = 1; i < document.Profiles.Count; i++)
                {
                    long ticks = Newest(document.Profiles[i]);
                    if (ticks < oldestTicks)
                    {
                        oldestTicks = ticks;
                        oldest = i;
                    }
                }

                document.Profiles.RemoveAt(oldest);
            }

            // Save can throw, for example when the serialized document exceeds the size cap. In
            // that case the sample added above stays in memory and is written by the next
            // successful save.
            Save();
            return Summarize(profile);
        }

        /// <summary>
        /// Records one service stop identified by a source key. A key that is already stored is
        /// ignored, so the same stop reported twice counts once. The stop must last 5 to 900
        /// seconds and report 0 to 4 changed tyres.
        /// </summary>
        internal PitStopMemorySnapshot RecordLmuService(
            string trackKey,
            string vehicleKey,
            string sourceKey,
            double stopSeconds,
            int changedTyres,
            bool driverSwap,
            long recordedUtcTicks)
        {
            string track = Key(trackKey);
            string vehicle = VehicleKey(vehicleKey);
            // The source key goes through the same trimming and length rules as the track key. A
            // blank key rejects the whole call.
            string source = Key(sourceKey);
            if (track == null || vehicle == null || source == null || !Finite(stopSeconds) ||
                stopSeconds < 5 || stopSeconds > 900 || changedTyres < 0 || changedTyres > 4)
            {
                return Lookup(trackKey, vehicleKey);
            }

            MemoryProfile profile = Find(track, vehicle);
            if (profile == null)
            {
                profile = new MemoryProfile
                {
                    TrackKey = track,
                    VehicleKey = vehicle,
                    Samples = new List<MemorySample>(),
                    LmuServiceSamples = new List<LmuServiceSample>()
                };
                document.Profiles.Add(profile);
            }

            if (profile.LmuServiceSamples == null)
            {
                profile.LmuServiceSamples = new List<LmuServiceSample>();
            }

            // Duplicates are matched case-sensitively against the normalized key. A match returns
            // the summary without appending or saving.
            foreach (LmuServiceSample existing in profile.LmuServiceSamples)
            {
                if (existing != null && string.Equals(existing.SourceKey, source, StringComparison.Ordinal))
                {
                    return Summarize(profile);
                }
            }

            profile.LmuServiceSamples.Add(new LmuServiceSample
            {
                SourceKey = source,
                StopSeconds = Math.Round(stopSeconds, 3),
                ChangedTyres = changedTyres,
                DriverSwap = driverSwap,
                RecordedUtcTicks = recordedUtcTicks > 0 ? recordedUtcTicks : DateTime.UtcNow.Ticks
            });
            // Keeps the latest 40 service stops, twice the cap of the other pit lists.
            while (profile.LmuServiceSamples.Count > 40)
            {
                profile.LmuServiceSamples.RemoveAt(0);
            }

            // Profile eviction here follows the same rule as the inline loops in the other Record
            // methods.
            TrimProfiles();

            Save();
            return Summarize(profile);
        }

        /// <summary>
        /// Records the duration of one damage repair. The accepted range is 1 to 900 seconds, wider
        /// at the low end than a full pit stop because a repair can be short.
        /// </summary>
        internal PitStopMemorySnapshot RecordDamageRepair(
            string trackKey,
            string vehicleKey,
            double repairSeconds,
            long recordedUtcTicks)
        {
            string track = Key(trackKey);
            string vehicle = VehicleKey(vehicleKey);
            if (track == null || vehicle == null || !Finite(repairSeconds) || repairSeconds < 1 || repairSeconds > 900)
            {
                return Lookup(trackKey, vehicleKey);
            }

            MemoryProfile profile = Find(track, vehicle);
            if (profile == null)
            {
                profile = new MemoryProfile
                {
                    TrackKey = track,
                    VehicleKey = vehicle,
                    Samples = new List<MemorySample>(),
                    DamageRepairSamples = new List<DamageRepairSample>()
                };
                document.Profiles.Add(profile);
            }

            if (profile.DamageRepairSamples == null)
            {
                profile.DamageRepairSamples = new List<DamageRepairSample>();
            }

            profile.DamageRepairSamples.Add(new DamageRepairSample
            {
                RepairSeconds = Math.Round(repairSeconds, 2),
                RecordedUtcTicks = recordedUtcTicks > 0 ? recordedUtcTicks : DateTime.UtcNow.Ticks
            });
            // Keeps the latest 20 repairs. SummarizeDamageRepair only needs their median and
            // count.
            while (profile.DamageRepairSamples.Count > MaximumSamplesPerProfile)
            {
                profile.DamageRepairSamples.RemoveAt(0);
            }

            TrimProfiles();

            Save();
            return Summarize(profile);
        }

        /// <summary>
        /// Repeats the selection used by Record, RecordPace and RecordStrategy. It removes the
        /// profile with the oldest newest sample, preferring the earlier index on ties, until at
        /// most MaximumProfiles remain.
        /// </summary>
        private void TrimProfiles()
        {
            while (document.Profiles.Count > MaximumProfiles)
            {
                int oldest = 0;
                long oldestTicks = Newest(document.Profiles[0]);
                for (int i = 1; i < document.Profiles.Count; i++)
                {
                    long ticks = Newest(document.Profiles[i]);
                    if (ticks < oldestTicks)
                    {
                        oldestTicks = ticks;
                        oldest = i;
                    }
                }

                document.Profiles.RemoveAt(oldest);
            }
        }

        /// <summary>
        /// Records one lap. Fuel use is divided by the session's fuel multiplier before it is
        /// stored, while the tyre multiplier is stored as given and divided out later by
        /// FitPaceModel. Rejected laps leave the history unchanged.
        /// </summary>
        internal PitStopMemorySnapshot RecordPace(
            string trackKey,
            string vehicleKey,
            int lapNumber,
            double lapSeconds,
            double fuelLitres,
            double fuelUsedLitres,
            double tyreRemainingPercent,
            long recordedUtcTicks,
            double fuelUsageMultiplier = 1,
            double tyreWearMultiplier = 1)
        {
            string track = Key(trackKey);
            string vehicle = VehicleKey(vehicleKey);
            // Tyre remaining must be above 0 here, though the summaries also accept exactly 0 from
            // the file. Fuel used is not part of this check and only falls back to 0 further down.
            if (track == null || vehicle == null || lapNumber < 1 ||
                !Finite(lapSeconds) || lapSeconds < 30 || lapSeconds > 900 ||
                !Finite(fuelLitres) || fuelLitres < 0 || fuelLitres > 500 ||
                !Finite(tyreRemainingPercent) || tyreRemainingPercent <= 0 || tyreRemainingPercent > 100)
            {
                return Lookup(trackKey, vehicleKey);
            }

            MemoryProfile profile = Find(track, vehicle);
            if (profile == null)
            {
                profile = new MemoryProfile
                {
                    TrackKey = track,
                    VehicleKey = vehicle,
                    Samples = new List<MemorySample>(),
                    PaceSamples = new List<PaceSample>()
                };
                document.Profiles.Add(profile);
            }

            if (profile.PaceSamples == null)
            {
                profile.PaceSamples = new List<PaceSample>();
            }

            // Multipliers that are not finite or lie outside 0 to 10 fall back to 1. A multiplier
            // of 0 survives and makes the fuel-used value below count as unknown.
            double fuelMultiplier = UsageMultiplier(fuelUsageMultiplier);
            double tyreMultiplier = UsageMultiplier(tyreWearMultiplier);
            // Converts burn to the 1x rate. For example, 3.0 litres used at multiplier 2 is stored
            // as 1.5. A burn that is not finite, not positive, above 100 litres, or taken with
            // multiplier 0 is stored as 0, and FitLiftCoastModel then skips the lap.
            double normalizedFuelUsed = Finite(fuelUsedLitres) && fuelUsedLitres > 0 && fuelUsedLitres <= 100 && fuelMultiplier > 0
                ? fuelUsedLitres / fuelMultiplier
                : 0;
            profile.PaceSamples.Add(new PaceSample
            {
                LapNumber = lapNumber,
                LapSeconds = Math.Round(lapSeconds, 3),
                FuelLitres = Math.Round(fuelLitres, 3),
                FuelUsedLitres = Math.Round(normalizedFuelUsed, 3),
                TyreRemainingPercent = Math.Round(tyreRemainingPercent, 3),
                TyreWearMultiplier = tyreMultiplier,
                RecordedUtcTicks = recordedUtcTicks > 0 ? recordedUtcTicks : DateTime.UtcNow.Ticks
            });
            // Keeps the latest 80 laps. FitPaceModel needs 12 and FitLiftCoastModel 20 before
            // either fits.
            while (profile.PaceSamples.Count > 80)
            {
                profile.PaceSamples.RemoveAt(0);
            }

            while (document.Profiles.Count > MaximumProfiles)
            {
                int oldest = 0;
                long oldestTicks = Newest(document.Profiles[0]);
                for (int i = 1; i < document.Profiles.Count; i++)
                {
                    long ticks = Newest(document.Profiles[i]);
                    if (ticks < oldestTicks)
                    {
                        oldestTicks = ticks;
                        oldest = i;
                    }
                }

                document.Profiles.RemoveAt(oldest);
            }

            Save();
            return Summarize(profile);
        }

        /// <summary>
        /// Records one braking point as a lap position and a top speed. Nearby points are merged
        /// into one running zone, so the list describes recurring brake zones rather than single
        /// laps.
        /// </summary>
        internal PitStopMemorySnapshot RecordBrakeZone(
            string trackKey,
            string vehicleKey,
            double progressPercent,
            int sector,
            double speedKmh,
            long recordedUtcTicks)
        {
            string track = Key(trackKey);
            string vehicle = VehicleKey(vehicleKey);
            // Speeds under 80 km/h are not stored, and SummarizeBrakeZones drops zones under 80 as
            // well.
            if (track == null || vehicle == null || !Finite(progressPercent) || !Finite(speedKmh) || speedKmh < 80 || speedKmh > 500)
            {
                return Lookup(trackKey, vehicleKey);
            }

            // Values up to 1 are read as a lap fraction. For example, 0.42 becomes 42 percent, and
            // exactly 1 becomes 100. A negative fraction scales to a negative percent and is
            // rejected by the next check.
            if (progressPercent <= 1) progressPercent *= 100;
            if (progressPercent < 0 || progressPercent > 100)
            {
                return Lookup(trackKey, vehicleKey);
            }

            // Sectors are clamped to 0 to 3, where 0 matches a zone of any sector in the search
            // below.
            sector = Math.Max(0, Math.Min(3, sector));
            MemoryProfile profile = Find(track, vehicle);
            if (profile == null)
            {
                profile = new MemoryProfile
                {
                    TrackKey = track,
                    VehicleKey = vehicle,
                    Samples = new List<MemorySample>(),
                    PaceSamples = new List<PaceSample>(),
                    BrakeZones = new List<BrakeZoneSample>()
                };
                document.Profiles.Add(profile);
            }

            if (profile.BrakeZones == null)
            {
                profile.BrakeZones = new List<BrakeZoneSample>();
            }

            // Looks for the closest existing zone within 1.5 percentage points in a compatible
            // sector. Only the nearest one is updated.
            BrakeZoneSample nearest = null;
            double nearestDistance = double.MaxValue;
            foreach (BrakeZoneSample zone in profile.BrakeZones)
            {
                if (zone == null || (sector != 0 && zone.Sector != 0 && zone.Sector != sector))
                {
                    continue;
                }

                double distance = Math.Abs(zone.ProgressPercent - progressPercent);
                // Distance wraps around the finish line. For example, a zone at 99.5 and a point
                // at 0.5 give |99.0| and then min(99.0, 1.0) = 1.0, which counts as a match.
                distance = Math.Min(distance, 100 - distance);
                if (distance <= 1.5 && distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = zone;
                }
            }

            long ticks = recordedUtcTicks > 0 ? recordedUtcTicks : DateTime.UtcNow.Ticks;
            if (nearest == null)
            {
                profile.BrakeZones.Add(new BrakeZoneSample
                {
                    ProgressPercent = Math.Round(progressPercent, 3),
                    Sector = sector,
                    MaximumSpeedKmh = Math.Round(speedKmh, 1),
                    Count = 1,
                    RecordedUtcTicks = ticks
                });
            }
            else
            {
                // Moves the zone's position to a count-weighted mean. For example, a zone at 40.0
                // seen 3 times plus a point at 41.0 gives (120 + 41) / 4 = 40.25, and the count
                // becomes 4.
                int oldCount = Math.Max(1, nearest.Count);
                nearest.ProgressPercent = Math.Round(((nearest.ProgressPercent * oldCount) + progressPercent) / (oldCount + 1), 3);
                // The zone keeps the highest speed ever seen at it. The count stops at 1000 so
                // that old zones cannot outweigh new ones without limit.
                nearest.MaximumSpeedKmh = Math.Max(nearest.MaximumSpeedKmh, Math.Round(speedKmh, 1));
                nearest.Count = Math.Min(1000, oldCount + 1);
                nearest.RecordedUtcTicks = ticks;
                // A zone first stored without a sector takes the first known sector merged into
                // it.
                if (nearest.Sector == 0)
                {
                    nearest.Sector = sector;
                }
            }

            // Keeps at most 12 zones. It removes the zone with the lowest count, and on equal
            // counts the one updated longest ago, so zones seen often survive.
            while (profile.BrakeZones.Count > 12)
            {
                int weakest = 0;
                for (int i = 1; i < profile.BrakeZones.Count; i++)
                {
                    if (profile.BrakeZones[i].Count < profile.BrakeZones[weakest].Count ||
                        (profile.BrakeZones[i].Count == profile.BrakeZones[weakest].Count &&
                         profile.BrakeZones[i].RecordedUtcTicks < profile.BrakeZones[weakest].RecordedUtcTicks))
                    {
                        weakest = i;
                    }
                }

                profile.BrakeZones.RemoveAt(weakest);
            }

            Save();
            return Summarize(profile);
        }

        /// <summary>
        /// Stores one race report reduced to per-metric medians. It needs a ready report with known
        /// data and at least 3 clean laps. Each metric carries its own known flag because a report
        /// may cover only some of them.
        /// </summary>
        internal PitStopMemorySnapshot RecordStrategy(
            string trackKey,
            string vehicleKey,
            NativePlanRaceReportSnapshot report,
            long recordedUtcTicks,
            double fuelUsageMultiplier = 1,
            double tyreWearMultiplier = 1)
        {
            string track = Key(trackKey);
            string vehicle = VehicleKey(vehicleKey);
            if (track == null || vehicle == null || report == null || !report.Ready || !report.DataKnown ||
                report.CleanLaps < 3)
            {
                return Lookup(trackKey, vehicleKey);
            }

            MemoryProfile profile = Find(track, vehicle);
            if (profile == null)
            {
                profile = new MemoryProfile
                {
                    TrackKey = track,
                    VehicleKey = vehicle,
                    Samples = new List<MemorySample>(),
                    PaceSamples = new List<PaceSample>(),
                    BrakeZones = new List<BrakeZoneSample>(),
                    StrategySamples = new List<StrategySample>()
                };
                document.Profiles.Add(profile);
            }

            if (profile.StrategySamples == null)
            {
                profile.StrategySamples = new List<StrategySample>();
            }

            // The multipliers are divided out so that reports from sessions with different fuel or
            // tyre rates stay comparable.
            double fuelMultiplier = UsageMultiplier(fuelUsageMultiplier);
            double tyreMultiplier = UsageMultiplier(tyreWearMultiplier);
            // For example, AverageFuelPerLap 3.2 at fuel multiplier 2 stores 1.6. A multiplier of
            // 0 marks fuel or tyre data as unknown and stores 0. Stops and traffic loss are
            // clamped at 0, and each value is rounded to a fixed number of decimals.
            profile.StrategySamples.Add(new StrategySample
            {
                CleanLaps = report.CleanLaps,
                Stops = Math.Max(0, report.PitStops),
                PaceKnown = report.PaceKnown && Finite(report.AverageLapSeconds),
                AverageLapSeconds = report.PaceKnown && Finite(report.AverageLapSeconds) ? Math.Round(report.AverageLapSeconds, 3) : 0,
                ConsistencySeconds = report.PaceKnown && Finite(report.ConsistencySeconds) ? Math.Round(Math.Max(0, report.ConsistencySeconds), 3) : 0,
                FuelKnown = fuelMultiplier > 0 && report.FuelKnown && Finite(report.AverageFuelPerLap) && report.AverageFuelPerLap > 0,
                FuelPerLap = fuelMultiplier > 0 && report.FuelKnown && Finite(report.AverageFuelPerLap) ? Math.Round(report.AverageFuelPerLap / fuelMultiplier, 3) : 0,
                TyreKnown = tyreMultiplier > 0 && report.TyreKnown && Finite(report.AverageTyreWearPerLap) && report.AverageTyreWearPerLap >= 0,
                TyreWearPerLap = tyreMultiplier > 0 && report.TyreKnown && Finite(report.AverageTyreWearPerLap) ? Math.Round(Math.Max(0, report.AverageTyreWearPerLap) / tyreMultiplier, 3) : 0,
                PitDeltaKnown = report.PitDeltaKnown && Finite(report.TotalPitDeltaSeconds),
                PitDeltaSeconds = report.PitDeltaKnown && Finite(report.TotalPitDeltaSeconds) ? Math.Round(report.TotalPitDeltaSeconds, 2) : 0,
                TrafficKnown = report.TrafficKnown && Finite(report.EstimatedTrafficLossSeconds),
                TrafficLossSeconds = report.TrafficKnown && Finite(report.EstimatedTrafficLossSeconds) ? Math.Round(Math.Max(0, report.EstimatedTrafficLossSeconds), 2) : 0,
                RecordedUtcTicks = recordedUtcTicks > 0 ? recordedUtcTicks : DateTime.UtcNow.Ticks
            });
            // Keeps the latest 20 reports.
            while (profile.StrategySamples.Count > MaximumSamplesPerProfile)
            {
                profile.StrategySamples.RemoveAt(0);
            }

            while (document.Profiles.Count > MaximumProfiles)
            {
                int oldest = 0;
                long oldestTicks = Newest(document.Profiles[0]);
                for (int i = 1; i < document.Profiles.Count; i++)
                {
                    long ticks = Newest(document.Profiles[i]);
                    if (ticks < oldestTicks)
                    {
                        oldestTicks = ticks;
                        oldest = i;
                    }
                }

                document.Profiles.RemoveAt(oldest);
            }

            Save();
            return Summarize(profile);
        }

        /// <summary>
        /// Normalizes both keys and matches the track case-insensitively. A stored vehicle key
        /// equal to the normalized wanted key is returned at once. Otherwise the first profile
        /// whose stored key only normalizes to the same value is returned, so differently written
        /// vehicle keys still find their history.
        /// </summary>
        private MemoryProfile Find(string trackKey, string vehicleKey)
        {
            string track = Key(trackKey);
            string wanted = VehicleKey(vehicleKey);
            if (track == null || wanted == null || document == null || document.Profiles == null)
            {
                return null;
            }

            MemoryProfile fallback = null;
            foreach (MemoryProfile profile in document.Profiles)
            {
                if (profile == null ||
                    !string.Equals(profile.TrackKey, track, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(VehicleKey(profile.VehicleKey), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Record methods store keys already normalized, so profiles they create match
                // here. The fallback only applies to stored keys that are not in normalized form.
                if (string.Equals(profile.VehicleKey, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }

                if (fallback == null)
                {
                    fallback = profile;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Builds the snapshot from one profile. A null profile returns a freshly constructed
        /// snapshot. Each part runs on its own list and only fills its own fields, so a missing
        /// list leaves those fields at their defaults.
        /// </summary>
        internal static PitStopMemorySnapshot Summarize(MemoryProfile profile)
        {
            PitStopMemorySnapshot snapshot = new PitStopMemorySnapshot();
            if (profile == null)
            {
                return snapshot;
            }

            IList<MemorySample> samples = profile.Samples;
            List<double> pit = new List<double>();
            List<double> fuel = new List<double>();
            if (samples != null)
            {
                foreach (MemorySample sample in samples)
                {
                    // Fuel is only gathered from samples whose pit time passed, so the fuel median
                    // describes the same stops as the time median.
                    if (sample != null && Finite(sample.PitSeconds) && sample.PitSeconds >= 10 && sample.PitSeconds <= 900)
                    {
                        pit.Add(sample.PitSeconds);
                        if (sample.FuelKnown && Finite(sample.FuelAddedLitres) &&
                            sample.FuelAddedLitres >= 0 && sample.FuelAddedLitres <= 500)
                        {
                            fuel.Add(sample.FuelAddedLitres);
                        }
                    }
                }
            }

            if (pit.Count > 0)
            {
                pit.Sort();
                fuel.Sort();
                snapshot.SampleCount = pit.Count;
                snapshot.MedianSeconds = Median(pit);
                snapshot.FastestSeconds = pit[0];
                if (fuel.Count > 0)
                {
                    snapshot.MedianFuelAddedLitres = Median(fuel);
                }

                // The value is the spread between the fastest and slowest stop, not an age. For
                // example, with median 30 s the limit is max(20, 10.5) = 20, so 6 stops spread
                // over 25 s rate MIDDEL rather than HOOG.
                double newestDistance = pit[pit.Count - 1] - pit[0];
                snapshot.Confidence = pit.Count >= 6 &&
                                      newestDistance <= Math.Max(20, snapshot.MedianSeconds * 0.35)
                    ? "HOOG"
                    : pit.Count >= 3 ? "MIDDEL" : "LAAG";

                // Must run after MedianSeconds is set, because FitDynamicModel scales its error
                // limit by it. It receives the unfiltered list and applies stricter filters of its
                // own.
                FitDynamicModel(samples, snapshot);
            }

            // These summaries run even when the profile has no valid pit samples.
            SummarizeLmuService(profile.LmuServiceSamples, snapshot);
            SummarizeDamageRepair(profile.DamageRepairSamples, snapshot);
            FitPaceModel(profile.PaceSamples, snapshot);
            FitLiftCoastModel(profile.PaceSamples, snapshot);
            SummarizeBrakeZones(profile.BrakeZones, snapshot);
            SummarizeStrategy(profile.StrategySamples, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Summarizes service stops by a median that ignores long outliers. The latest value comes
        /// from all valid stops, so it can be a stop that the median excludes.
        /// </summary>
        private static void SummarizeLmuService(IList<LmuServiceSample> samples, PitStopMemorySnapshot result)
        {
            if (samples == null)
            {
                return;
            }

            List<double> durations = new List<double>();
            long latestTicks = 0;
            double latestSeconds = double.NaN;
            foreach (LmuServiceSample sample in samples)
            {
                if (sample == null || !Finite(sample.StopSeconds) ||
                    sample.StopSeconds < 5 || sample.StopSeconds > 900)
                {
                    continue;
                }

                durations.Add(sample.StopSeconds);
                // The comparison uses >= so that on equal ticks the later list entry wins.
                if (sample.RecordedUtcTicks >= latestTicks)
                {
                    latestTicks = sample.RecordedUtcTicks;
                    latestSeconds = sample.StopSeconds;
                }
            }

            if (durations.Count == 0)
            {
                return;
            }

            durations.Sort();
            // The ceiling works as in these examples: median 30 gives 30 + max(15, 15) = 45, and
            // median 60 gives 60 + 30 = 90. Stops above the ceiling are dropped before the second
            // median and the spread.
            double broadMedian = Median(durations);
            /* Stops far above the median are not counted as service duration. */
            double ceiling = broadMedian + Math.Max(15, broadMedian * 0.5);
            List<double> service = new List<double>();
            foreach (double duration in durations)
            {
                if (duration <= ceiling)
                {
                    service.Add(duration);
                }
            }

            if (service.Count == 0)
            {
                return;
            }

            result.LmuServiceSamples = service.Count;
            result.LmuServiceMedianSeconds = Median(service);
            result.LmuServiceLatestSeconds = latestSeconds;
            double newestDistance = service[service.Count - 1] - service[0];
            // HOOG needs at least 4 kept stops within max(8 s, 20% of the median) of each other.
            // For example, median 40 allows 8 s of spread.
            result.LmuServiceConfidence = service.Count >= 4 &&
                                          newestDistance <= Math.Max(8,
                                              result.LmuServiceMedianSeconds * 0.2)
                ? "HOOG"
                : service.Count >= 2 ? "MIDDEL" : "LAAG";
        }

        /// <summary>
        /// Median of valid repair durations. Confidence depends only on the count, with 5 or more
        /// for HOOG and 2 to 4 for MIDDEL.
        /// </summary>
        private static void SummarizeDamageRepair(IList<DamageRepairSample> samples, PitStopMemorySnapshot result)
        {
            if (samples == null)
            {
                return;
            }

            List<double> values = new List<double>();
            foreach (DamageRepairSample sample in samples)
            {
                if (sample != null && Finite(sample.RepairSeconds) &&
                    sample.RepairSeconds >= 1 && sample.RepairSeconds <= 900)
                {
                    values.Add(sample.RepairSeconds);
                }
            }

            if (values.Count == 0)
            {
                return;
            }

            values.Sort();
            result.DamageRepairSamples = values.Count;
            result.DamageRepairMedianSeconds = Median(values);
            result.DamageRepairConfidence = values.Count >= 5 ? "HOOG" : values.Count >= 2 ? "MIDDEL" : "LAAG";
        }

        /// <summary>
        /// Aggregates stored race reports. The typical stop count and every known metric are taken
        /// as medians, and confidence depends on count and on the age of the newest report.
        /// </summary>
        private static void SummarizeStrategy(IList<StrategySample> samples, PitStopMemorySnapshot result)
        {
            if (samples == null)
            {
                return;
            }

            List<double> stops = new List<double>();
            List<double> pace = new List<double>();
            List<double> consistency = new List<double>();
            List<double> fuel = new List<double>();
            List<double> tyre = new List<double>();
            List<double> pitDelta = new List<double>();
            List<double> traffic = new List<double>();
            long newestTicks = 0;
            foreach (StrategySample sample in samples)
            {
                // Reports under 3 clean laps or with a stop count outside 0 to 100 are skipped
                // completely, so none of their metrics count.
                if (sample == null || sample.CleanLaps < 3 || sample.Stops < 0 || sample.Stops > 100)
                {
                    continue;
                }

                stops.Add(sample.Stops);
                newestTicks = Math.Max(newestTicks, sample.RecordedUtcTicks);
                if (sample.PaceKnown && Finite(sample.AverageLapSeconds) &&
                    sample.AverageLapSeconds >= 30 && sample.AverageLapSeconds <= 900)
                {
                    pace.Add(sample.AverageLapSeconds);
                    // Consistency is only gathered from reports whose pace also passed, so a
                    // report without pace adds no consistency.
                    if (Finite(sample.ConsistencySeconds) && sample.ConsistencySeconds >= 0 && sample.ConsistencySeconds <= 120)
                    {
                        consistency.Add(sample.ConsistencySeconds);
                    }
                }

                if (sample.FuelKnown && Finite(sample.FuelPerLap) && sample.FuelPerLap > 0 && sample.FuelPerLap <= 100)
                {
                    fuel.Add(sample.FuelPerLap);
                }

                if (sample.TyreKnown && Finite(sample.TyreWearPerLap) && sample.TyreWearPerLap >= 0 && sample.TyreWearPerLap <= 25)
                {
                    tyre.Add(sample.TyreWearPerLap);
                }

                if (sample.PitDeltaKnown && Finite(sample.PitDeltaSeconds) && Math.Abs(sample.PitDeltaSeconds) <= 900)
                {
                    pitDelta.Add(sample.PitDeltaSeconds);
                }

                if (sample.TrafficKnown && Finite(sample.TrafficLossSeconds) &&
                    sample.TrafficLossSeconds >= 0 && sample.TrafficLossSeconds <= 3600)
                {
                    traffic.Add(sample.TrafficLossSeconds);
                }
            }

            if (stops.Count == 0)
            {
                return;
            }

            stops.Sort();
            pace.Sort();
            consistency.Sort();
            fuel.Sort();
            tyre.Sort();
            pitDelta.Sort();
            traffic.Sort();

            result.StrategyHistoryKnown = true;
            result.StrategyHistorySamples = stops.Count;
            // Rounds half away from zero. For example, stops {1, 2} have median 1.5 and give 2.
            result.StrategyHistoryTypicalStops = (int)Math.Round(Median(stops), MidpointRounding.AwayFromZero);
            if (pace.Count > 0)
            {
                result.StrategyHistoryPaceKnown = true;
                result.StrategyHistoryAverageLapSeconds = Median(pace);
                if (consistency.Count > 0)
                {
                    result.StrategyHistoryConsistencySeconds = Median(consistency);
                }
            }

            if (fuel.Count > 0)
            {
                result.StrategyHistoryFuelKnown = true;
                result.StrategyHistoryFuelPerLap = Median(fuel);
            }

            if (tyre.Count > 0)
            {
                result.StrategyHistoryTyreKnown = true;
                result.StrategyHistoryTyreWearPerLap = Median(tyre);
            }

            if (pitDelta.Count > 0)
            {
                result.StrategyHistoryPitDeltaKnown = true;
                result.StrategyHistoryPitDeltaSeconds = Median(pitDelta);
            }

            if (traffic.Count > 0)
            {
                result.StrategyHistoryTrafficKnown = true;
                result.StrategyHistoryTrafficLossSeconds = Median(traffic);
            }

            // When no report carries positive ticks, the age keeps the snapshot's initial value.
            // The freshness test below then decides from that value, and treats a non-finite age
            // as fresh.
            if (newestTicks > 0)
            {
                double days = Math.Max(0, (DateTime.UtcNow.Ticks - newestTicks) / (double)TimeSpan.TicksPerDay);
                result.StrategyHistoryAgeDays = days;
            }

            bool fresh = !Finite(result.StrategyHistoryAgeDays) || result.StrategyHistoryAgeDays <= 90;

            // History more than 90 days old is LAAG whatever its count. Fresh history needs 5
            // reports for HOOG and 2 for MIDDEL.
            result.StrategyHistoryConfidence = stops.Count >= 5 && fresh
                ? "HOOG"
                : stops.Count >= 2 && fresh ? "MIDDEL" : "LAAG";
        }

        /// <summary>
        /// Fits pit time as base + max(fuel litres x seconds per litre, driver swap seconds) + tyre
        /// time with a grid search over the two non-linear terms. For each grid point,
        /// EvaluatePitModelCandidate solves the linear base and tyre terms by least squares. The
        /// snapshot gets the model only if the search finds a finite fit whose error is small
        /// enough.
        /// </summary>
        private static void FitDynamicModel(IList<MemorySample> samples, PitStopMemorySnapshot result)
        {
            /* The fixed-stationary median remains the safe fallback. A compact model becomes
               selectable only when observations contain both no-swap and driver-change examples. */
            List<MemorySample> usable = new List<MemorySample>();
            // Both flags must end up true, because without swap and no-swap examples the swap time
            // cannot be told apart from the base time.
            bool noSwap = false;
            bool swap = false;
            foreach (MemorySample sample in samples)
            {
                if (sample == null || !Finite(sample.PitSeconds) || sample.PitSeconds < 10 ||
                    sample.PitSeconds > 900 || !sample.FuelKnown || !sample.DriverSwapKnown ||
                    !Finite(sample.FuelAddedLitres) || sample.FuelAddedLitres < 0 || sample.FuelAddedLitres > 500)
                {
                    continue;
                }

                string tyres = Tyres(sample.Tyres);
                if (tyres == "unknown")
                {
                    continue;
                }

                usable.Add(sample);
                if (sample.DriverSwap)
                {
                    swap = true;
                }
                else
                {
                    noSwap = true;
                }
            }

            // Set before the gates below, so the caller sees how many samples qualified even when
            // no model is fitted.
            result.ModelSamples = usable.Count;
            if (usable.Count < 8 || !noSwap || !swap)
            {
                return;
            }

            double bestFuel = double.NaN;
            double bestSwap = double.NaN;
            double bestBase = double.NaN;
            double bestTwo = double.NaN;
            double bestFour = double.NaN;
            // Starting at MaxValue lets the first valid candidate win. The first coarse grid
            // covers 30 fuel rates from 0.03 to 1.48 s/L in 0.05 steps and 61 swap times from 0 to
            // 300 s in 5 s steps. The small overshoot on each bound keeps the last step despite
            // floating-point drift in the loop counter.
            double bestRmse = double.MaxValue;

            /* Search a wide coarse range, then refine adjacent to the best candidate; this keeps
               the planning path deterministic and inexpensive even after longer races. */
            for (double fuelPerLitre = 0.03; fuelPerLitre <= 1.5001; fuelPerLitre += 0.05)
            {
                for (double candidateSwap = 0; candidateSwap <= 300; candidateSwap += 5)
                {
                    EvaluatePitModelCandidate(usable, fuelPerLitre, candidateSwap,
                        ref bestFuel, ref bestSwap, ref bestBase, ref bestTwo, ref bestFour, ref bestRmse);
                }
            }

            // The second coarse grid covers slower rates from 1.75 to 10 s/L in 0.25 steps, so
            // together the grids reach 10 s/L with fewer points than one fine grid.
            for (double fuelPerLitre = 1.75; fuelPerLitre <= 10.0001; fuelPerLitre += 0.25)
            {
                for (double candidateSwap = 0; candidateSwap <= 300; candidateSwap += 5)
                {
                    EvaluatePitModelCandidate(usable, fuelPerLitre, candidateSwap,
                        ref bestFuel, ref bestSwap, ref bestBase, ref bestTwo, ref bestFour, ref bestRmse);
                }
            }

            if (!Finite(bestFuel) || !Finite(bestSwap))
            {
                return;
            }

            // The refinement searches ±0.1 s/L in 0.01 steps and ±10 s in 1 s steps around the
            // coarse winner, clamped to the coarse bounds. For example, a best of 0.48 s/L and 35
            // s searches 0.38 to 0.58 and 25 to 45.
            double fuelMinimum = Math.Max(0.03, bestFuel - 0.1);
            double fuelMaximum = Math.Min(10, bestFuel + 0.1);
            double swapMinimum = Math.Max(0, bestSwap - 10);
            double swapMaximum = Math.Min(300, bestSwap + 10);
            for (double fuelPerLitre = fuelMinimum; fuelPerLitre <= fuelMaximum + 0.0001; fuelPerLitre += 0.01)
            {
                for (double candidateSwap = swapMinimum; candidateSwap <= swapMaximum + 0.0001; candidateSwap += 1)
                {
                    EvaluatePitModelCandidate(usable, fuelPerLitre, candidateSwap,
                        ref bestFuel, ref bestSwap, ref bestBase, ref bestTwo, ref bestFour, ref bestRmse);
                }
            }

            // The error limit is max(45 s, half the median stop). For example, median 60 s gives
            // 45 s and median 120 s gives 60 s.
            if (!Finite(bestRmse) || bestRmse > Math.Max(45, result.MedianSeconds * 0.5))
            {
                return;
            }

            result.ModelKnown = true;
            result.ModelBaseSeconds = bestBase;
            // The search works in seconds per litre, but the snapshot reports a refuel rate. For
            // example, 0.5 s/L becomes 2 litres per second. bestFuel is at least 0.03 here, so the
            // division is finite.
            result.ModelRefuelLitresPerSecond = 1d / bestFuel;
            result.ModelTwoTyreSeconds = bestTwo;
            result.ModelFourTyreSeconds = bestFour;
            result.ModelDriverSwapSeconds = bestSwap;
            result.ModelRmseSeconds = bestRmse;
            // Confidence needs both sample count and fit quality: 14 samples with RMSE up to 5 s
            // for HOOG, and 10 samples with RMSE up to 12 s for MIDDEL.
            result.ModelConfidence = usable.Count >= 14 && bestRmse <= 5
                ? "HOOG"
                : usable.Count >= 10 && bestRmse <= 12 ? "MIDDEL" : "LAAG";
        }
        /// <summary>
        /// Scores one fuel-rate and swap-time pair. It subtracts their larger term from each stop,
        /// solves the normal equations for base, two-tyre and four-tyre seconds, and replaces the
        /// running best only when the RMSE is strictly lower. Ties therefore keep the candidate
        /// visited first.
        /// </summary>
        private static void EvaluatePitModelCandidate(
            IList<MemorySample> samples,
            double fuelSecondsPerLitre,
            double driverSwapSeconds,
            ref double bestFuel,
            ref double bestSwap,
            ref double bestBase,
            ref double bestTwo,
            ref double bestFour,
            ref double bestRmse)
        {
            /* Least squares fit for a given fuel rate and driver change time:
               pit = base + max(fuel, driver change) + tyres. */
            double[,] matrix = new double[3, 4];
            foreach (MemorySample sample in samples)
            {
                string tyres = Tyres(sample.Tyres);
                // Left and right both count as a two-tyre change, and none adds no tyre term. The
                // columns are linearly dependent, and Solve finds no usable pivot, unless the
                // samples include tyre-free, two-tyre and four-tyre stops.
                double[] features = new[]
                {
                    1d,
                    tyres == "left" || tyres == "right" ? 1 : 0,
                    tyres == "all" ? 1 : 0
                };
                // Fuel and driver change are modeled as running in parallel. For example, 40
                // litres at 0.5 s/L is 20 s against a 30 s swap, so 30 s is removed from the stop
                // time.
                double observed = sample.PitSeconds -
                                  Math.Max(sample.FuelAddedLitres * fuelSecondsPerLitre,
                                      sample.DriverSwap ? driverSwapSeconds : 0);
                for (int row = 0; row < 3; row++)
                {
                    matrix[row, 3] += features[row] * observed;
                    for (int column = 0; column < 3; column++)
                    {
                        matrix[row, column] += features[row] * features[column];
                    }
                }
            }

            double[] result = new double[3];
            // A singular system skips the candidate. If every candidate is skipped,
            // FitDynamicModel sees a NaN best and publishes no model.
            if (!Solve(matrix, result))
            {
                return;
            }

            double candidateBase = result[0];
            double candidateTwo = result[1];
            double candidateFour = result[2];
            // Base must be 5 to 600 s and each tyre term 0 to 300 s. This drops fits that reach a
            // low error only with negative or absurd times.
            if (!Finite(candidateBase) || candidateBase < 5 || candidateBase > 600 ||
                !Finite(candidateTwo) || candidateTwo < 0 || candidateTwo > 300 ||
                !Finite(candidateFour) || candidateFour < 0 || candidateFour > 300)
            {
                return;
            }

            double squared = 0;
            foreach (MemorySample sample in samples)
            {
                string tyres = Tyres(sample.Tyres);
                double tyreSeconds = tyres == "all" ? candidateFour : tyres == "left" || tyres == "right" ? candidateTwo : 0;
                double predicted = candidateBase +
                                   Math.Max(sample.FuelAddedLitres * fuelSecondsPerLitre, sample.DriverSwap ? driverSwapSeconds : 0) +
                                   tyreSeconds;
                double error = sample.PitSeconds - predicted;
                squared += error * error;
            }

            // FitDynamicModel only calls this with at least 8 samples, so the division by the
            // count is safe.
            double rmse = Math.Sqrt(squared / samples.Count);
            if (!Finite(rmse) || rmse >= bestRmse)
            {
                return;
            }

            bestFuel = fuelSecondsPerLitre;
            bestSwap = driverSwapSeconds;
            bestBase = candidateBase;
            bestTwo = candidateTwo;
            bestFour = candidateFour;
            bestRmse = rmse;
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting on an n by n+1 augmented matrix, which is
        /// changed in place. It returns false when the largest pivot left in a column is below
        /// 1e-7. Otherwise the last column holds the solution after reduction.
        /// </summary>
        private static bool Solve(double[,] matrix, double[] result)
        {
            int size = result.Length;
            for (int column = 0; column < size; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < size; row++)
                {
                    if (Math.Abs(matrix[row, column]) > Math.Abs(matrix[pivot, column]))
                    {
                        pivot = row;
                    }
                }

                // The 1e-7 threshold also catches systems that are singular only up to rounding,
                // such as duplicated feature columns.
                if (Math.Abs(matrix[pivot, column]) < 0.0000001)
                {
                    return false;
                }

                // Only columns from the current one onward are swapped. Earlier columns of both
                // rows are already zero from previous elimination steps.
                if (pivot != column)
                {
                    for (int cell = column; cell <= size; cell++)
                    {
                        double value = matrix[column, cell];
                        matrix[column, cell] = matrix[pivot, cell];
                        matrix[pivot, cell] = value;
                    }
                }

                // Scaling the pivot row to 1 lets the other rows be cleared with the pivot row's
                // own values as factors.
                double denominator = matrix[column, column];
                for (int cell = column; cell <= size; cell++)
                {
                    matrix[column, cell] /= denominator;
                }

                for (int row = 0; row < size; row++)
                {
                    if (row == column)
                    {
                        continue;
                    }

                    double factor = matrix[row, column];
                    for (int cell = column; cell <= size; cell++)
                    {
                        matrix[row, cell] -= factor * matrix[column, cell];
                    }
                }
            }

            // After full reduction the left block is the identity, so the augmented column is the
            // solution.
            for (int row = 0; row < size; row++)
            {
                result[row] = matrix[row, size];
            }

            return true;
        }

        /// <summary>
        /// Fits lap time as base + seconds per litre x fuel + seconds per percent x tyre used, by
        /// least squares over valid laps. From consecutive lap pairs it also takes a median tyre
        /// wear per lap, normalized to the 1x wear rate. The fit is kept only if its coefficients
        /// fall in physical ranges and its RMSE is at most 6 s.
        /// </summary>
        private static void FitPaceModel(IList<PaceSample> samples, PitStopMemorySnapshot result)
        {
            if (samples == null)
            {
                return;
            }

            List<double[]> features = new List<double[]>();
            List<double> observed = new List<double>();
            List<double> wear = new List<double>();
            PaceSample previous = null;
            foreach (PaceSample sample in samples)
            {
                if (sample == null || !Finite(sample.LapSeconds) || sample.LapSeconds < 30 || sample.LapSeconds > 900 ||
                    !Finite(sample.FuelLitres) || sample.FuelLitres < 0 || sample.FuelLitres > 500 ||
                    !Finite(sample.TyreRemainingPercent) || sample.TyreRemainingPercent < 0 || sample.TyreRemainingPercent > 100)
                {
                    continue;
                }

                features.Add(new[] { 1d, sample.FuelLitres, 100 - sample.TyreRemainingPercent });
                observed.Add(sample.LapSeconds);
                // A wear pair needs consecutive lap numbers, increasing ticks less than 30 minutes
                // apart, and an unchanged multiplier. This excludes pit stops, session breaks and
                // multiplier changes between laps. previous only advances over valid laps, so an
                // invalid lap breaks the chain.
                if (previous != null &&
                    sample.LapNumber == previous.LapNumber + 1 &&
                    sample.RecordedUtcTicks > previous.RecordedUtcTicks &&
                    sample.RecordedUtcTicks - previous.RecordedUtcTicks < TimeSpan.FromMinutes(30).Ticks)
                {
                    double previousWear = UsageMultiplier(previous.TyreWearMultiplier);
                    double currentWear = UsageMultiplier(sample.TyreWearMultiplier);
                    double lost = previous.TyreRemainingPercent - sample.TyreRemainingPercent;
                    if (Math.Abs(previousWear - currentWear) <= 0.001 && currentWear > 0 &&
                        Finite(lost) && lost > 0.001 && lost <= 10)
                    {
                        // For example, a drop from 92.0% to 90.5% at multiplier 3 records 1.5 / 3
                        // = 0.5% per lap at the 1x rate. Drops over 10% or non-positive drops are
                        // not counted.
                        wear.Add(lost / currentWear);
                    }
                }
                previous = sample;
            }

            // Fewer than 12 valid laps leave the model unknown but still report the count.
            result.PaceModelSamples = features.Count;
            if (features.Count < 12)
            {
                return;
            }

            // Normal equations XᵀX | Xᵀy with the three features [1, fuel litres, 100 - tyre
            // remaining].
            double[,] matrix = new double[3, 4];
            for (int sample = 0; sample < features.Count; sample++)
            {
                for (int row = 0; row < 3; row++)
                {
                    matrix[row, 3] += features[sample][row] * observed[sample];
                    for (int column = 0; column < 3; column++)
                    {
                        matrix[row, column] += features[sample][row] * features[sample][column];
                    }
                }
            }

            double[] solved = new double[3];
            if (!Solve(matrix, solved))
            {
                return;
            }

            double baseLapSeconds = solved[0];
            double fuelSecondsPerLitre = solved[1];
            double tyreSecondsPerPercentUsed = solved[2];
            // Rejects fits where more fuel or more worn tyres would make laps faster, or where the
            // slopes exceed 0.25 s per litre or 1 s per percent.
            if (!Finite(baseLapSeconds) || baseLapSeconds < 30 || baseLapSeconds > 900 ||
                !Finite(fuelSecondsPerLitre) || fuelSecondsPerLitre < 0 || fuelSecondsPerLitre > 0.25 ||
                !Finite(tyreSecondsPerPercentUsed) || tyreSecondsPerPercentUsed < 0 || tyreSecondsPerPercentUsed > 1)
            {
                return;
            }

            double squared = 0;
            for (int sample = 0; sample < features.Count; sample++)
            {
                double predicted = 0;
                for (int row = 0; row < 3; row++)
                {
                    predicted += solved[row] * features[sample][row];
                }

                double error = observed[sample] - predicted;
                squared += error * error;
            }

            double rmse = Math.Sqrt(squared / features.Count);
            if (!Finite(rmse) || rmse > 6)
            {
                return;
            }

            result.PaceModelKnown = true;
            result.PaceModelBaseLapSeconds = baseLapSeconds;
            result.PaceModelFuelSecondsPerLitre = fuelSecondsPerLitre;
            result.PaceModelTyreSecondsPerPercentUsed = tyreSecondsPerPercentUsed;
            result.PaceModelRmseSeconds = rmse;
            if (wear.Count > 0)
            {
                wear.Sort();
                result.PaceModelTyreWearPerLap = Median(wear);
            }

            // HOOG needs 40 laps with RMSE up to 1.5 s, and MIDDEL needs 20 laps with RMSE up to 3
            // s.
            result.PaceModelConfidence = features.Count >= 40 && rmse <= 1.5
                ? "HOOG"
                : features.Count >= 20 && rmse <= 3 ? "MIDDEL" : "LAAG";
        }
        /// <summary>
        /// Fits lap time against fuel carried, tyre used and fuel burned per lap. The negative of
        /// the burn coefficient is reported as the lap-time cost per litre saved, along with the
        /// median burn and the leanest saving seen in the stored laps.
        /// </summary>
        private static void FitLiftCoastModel(IList<PaceSample> samples, PitStopMemorySnapshot result)
        {
            /* Separate fuel-burn sensitivity from fuel mass inside the same lap state.
               The fit additionally requires a broad burn range because a narrow histogram can
               otherwise infer an unwarranted slope. */
            if (samples == null)
            {
                return;
            }

            List<double[]> features = new List<double[]>();
            List<double> observed = new List<double>();
            List<double> burn = new List<double>();
            double minimumBurn = double.MaxValue;
            double maximumBurn = double.MinValue;
            foreach (PaceSample sample in samples)
            {
                if (sample == null || !Finite(sample.LapSeconds) || sample.LapSeconds < 30 || sample.LapSeconds > 900 ||
                    !Finite(sample.FuelLitres) || sample.FuelLitres < 0 || sample.FuelLitres > 500 ||
                    !Finite(sample.FuelUsedLitres) || sample.FuelUsedLitres < 0.1 || sample.FuelUsedLitres > 100 ||
                    !Finite(sample.TyreRemainingPercent) || sample.TyreRemainingPercent < 0 || sample.TyreRemainingPercent > 100)
                {
                    continue;
                }

                // Fuel carried is taken as FuelLitres plus half the lap's burn, so the burn column
                // does not also stand in for weight.
                double averageFuelMass = sample.FuelLitres + sample.FuelUsedLitres / 2;
                features.Add(new[] { 1d, averageFuelMass, 100 - sample.TyreRemainingPercent, sample.FuelUsedLitres });
                observed.Add(sample.LapSeconds);
                burn.Add(sample.FuelUsedLitres);
                minimumBurn = Math.Min(minimumBurn, sample.FuelUsedLitres);
                maximumBurn = Math.Max(maximumBurn, sample.FuelUsedLitres);
            }

            result.LiftCoastModelSamples = features.Count;
            // For example, burns between 2.90 and 3.00 litres give a range of 0.10 and no fit,
            // while 2.85 to 3.00 gives 0.15 and passes.
            if (features.Count < 20 || maximumBurn - minimumBurn < 0.12)
            {
                return;
            }

            double[,] matrix = new double[4, 5];
            for (int sample = 0; sample < features.Count; sample++)
            {
                for (int row = 0; row < 4; row++)
                {
                    matrix[row, 4] += features[sample][row] * observed[sample];
                    for (int column = 0; column < 4; column++)
                    {
                        matrix[row, column] += features[sample][row] * features[sample][column];
                    }
                }
            }

            double[] solved = new double[4];
            if (!Solve(matrix, solved))
            {
                return;
            }

            // A negative burn coefficient means laps that burn less are slower. For example, a
            // coefficient of -2.4 reports 2.4 s lost per litre saved. Positive coefficients and
            // costs above 30 s/L are rejected, but the other three coefficients are not
            // range-checked.
            double secondsPerSavedLitre = -solved[3];
            if (!Finite(secondsPerSavedLitre) || secondsPerSavedLitre < 0 || secondsPerSavedLitre > 30)
            {
                return;
            }

            double squared = 0;
            for (int sample = 0; sample < features.Count; sample++)
            {
                double predicted = 0;
                for (int row = 0; row < 4; row++)
                {
                    predicted += solved[row] * features[sample][row];
                }

                double error = observed[sample] - predicted;
                squared += error * error;
            }

            double rmse = Math.Sqrt(squared / features.Count);
            if (!Finite(rmse) || rmse > 6)
            {
                return;
            }

            result.LiftCoastModelKnown = true;
            burn.Sort();
            // For example, a median burn of 3.10 and a minimum of 2.80 give a saving of 0.30
            // litres. A minimum above the median is impossible, and Math.Max only guards the sign.
            double baseline = Median(burn);
            result.LiftCoastBaselineFuelPerLap = baseline;
            result.LiftCoastSecondsPerLitreSaved = secondsPerSavedLitre;
            /* This is the lean boundary available in logged history, not proof of additional untested headroom. */
            result.LiftCoastMaximumObservedSavingLitres = Math.Max(0, baseline - minimumBurn);
            result.LiftCoastModelRmseSeconds = rmse;
            // Same thresholds as the pace model, except that MIDDEL needs 28 laps instead of 20.
            result.LiftCoastModelConfidence = features.Count >= 40 && rmse <= 1.5
                ? "HOOG"
                : features.Count >= 28 && rmse <= 3 ? "MIDDEL" : "LAAG";
        }

        /// <summary>
        /// Chooses up to three brake zones seen at least twice, by speed plus 4 km/h per sighting.
        /// It reports them in lap order with their sectors, and rates confidence by the least-seen
        /// zone kept.
        /// </summary>
        private static void SummarizeBrakeZones(IList<BrakeZoneSample> samples, PitStopMemorySnapshot result)
        {
            if (samples == null)
            {
                return;
            }

            List<BrakeZoneSample> usable = new List<BrakeZoneSample>();
            foreach (BrakeZoneSample sample in samples)
            {
                if (sample != null && sample.Count >= 2 &&
                    Finite(sample.ProgressPercent) && sample.ProgressPercent >= 0 && sample.ProgressPercent <= 100 &&
                    Finite(sample.MaximumSpeedKmh) && sample.MaximumSpeedKmh >= 80)
                {
                    usable.Add(sample);
                }
            }

            /* Public output is about brake points. Select the greatest stable peaks, then present
               in lap order rather than by speed. */
            usable.Sort(delegate(BrakeZoneSample a, BrakeZoneSample b)
            {
                // For example, a 250 km/h zone seen 5 times scores 270, and so does a 262 km/h
                // zone seen twice. List.Sort is not stable, so the order among tied scores is not
                // fixed.
                double aScore = a.MaximumSpeedKmh + (a.Count * 4);
                double bScore = b.MaximumSpeedKmh + (b.Count * 4);
                return bScore.CompareTo(aScore);
            });
            if (usable.Count > 3)
            {
                usable.RemoveRange(3, usable.Count - 3);
            }
            // The second sort only changes presentation. BrakeZone1 is the earliest of the chosen
            // zones on the lap, not the strongest.
            usable.Sort(delegate(BrakeZoneSample a, BrakeZoneSample b) { return a.ProgressPercent.CompareTo(b.ProgressPercent); });
            result.BrakeZoneCount = usable.Count;
            if (usable.Count == 0)
            {
                return;
            }

            result.BrakeZonesKnown = true;
            SetBrakeZone(result, 1, usable[0]);
            if (usable.Count > 1)
            {
                SetBrakeZone(result, 2, usable[1]);
            }

            if (usable.Count > 2)
            {
                SetBrakeZone(result, 3, usable[2]);
            }

            int weakest = int.MaxValue;
            foreach (BrakeZoneSample zone in usable)
            {
                weakest = Math.Min(weakest, zone.Count);
            }

            // Confidence comes from the least-seen of the kept zones. For example, counts {12, 9,
            // 3} give LAAG because one zone was seen only 3 times.
            result.BrakeZoneConfidence = weakest >= 8 ? "HOOG" : weakest >= 4 ? "MIDDEL" : "LAAG";
        }

        /// <summary>
        /// Any number other than 1 or 2 writes slot 3.
        /// </summary>
        private static void SetBrakeZone(PitStopMemorySnapshot result, int number, BrakeZoneSample zone)
        {
            if (number == 1)
            {
                result.BrakeZone1ProgressPercent = zone.ProgressPercent;
                result.BrakeZone1Sector = zone.Sector;
            }
            else if (number == 2)
            {
                result.BrakeZone2ProgressPercent = zone.ProgressPercent;
                result.BrakeZone2Sector = zone.Sector;
            }
            else
            {
                result.BrakeZone3ProgressPercent = zone.ProgressPercent;
                result.BrakeZone3Sector = zone.Sector;
            }
        }
        /// <summary>
        /// Writes the document by serializing it to BOM-free UTF-8, checking the size cap, writing
        /// a staging file to disk, and then swapping it in. An error at any point leaves the
        /// previous main file in place.
        /// </summary>
        private void Save()
        {
            string directory = Path.GetDirectoryName(file);
            Directory.CreateDirectory(directory);
            string text = json.Serialize(document);
            byte[] payload = new UTF8Encoding(false).GetBytes(text);
            // The check runs before any file is touched. The exception still leaves the caller's
            // change in the in-memory document.
            if (payload.Length > MaximumFileBytes)
            {
                throw new InvalidDataException("Pitgeheugen is onverwacht groot.");
            }

            string staging = SafeChild(directory, FileName + ".new");
            try
            {
                // WriteThrough and Flush(true) push the bytes to the disk before the replace, so
                // the main file never points at data still held in cache.
                using (FileStream stream = new FileStream(
                    staging,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(payload, 0, payload.Length);
                    stream.Flush(true);
                }

                if (File.Exists(file))
                {
                    // File.Replace makes the staging file the main file and moves the previous
                    // main file to the backup path. The backup therefore always holds the state
                    // from one save earlier, and metadata errors do not fail the swap.
                    File.Replace(staging, file, backup, true);
                }
                else
                {
                    // On the first save there is nothing to replace, so no backup exists until a
                    // second save.
                    File.Move(staging, file);
                }
            }
            finally
            {
                // Removes a staging file left behind when the write or the swap failed, so the
                // next save starts from a fresh create.
                if (File.Exists(staging))
                {
                    File.Delete(staging);
                }
            }
        }

        /// <summary>
        /// Returns null for a file that is missing, empty, over the size cap, unparsable, of
        /// another schema version, or without a profile list. Any exception is swallowed, so the
        /// constructor can move on to the next source.
        /// </summary>
        private MemoryDocument Read(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > MaximumFileBytes)
                {
                    return null;
                }

                MemoryDocument result = json.Deserialize<MemoryDocument>(File.ReadAllText(path, Encoding.UTF8));
                // Only schema version 1 is accepted. Null entries inside the lists pass this check
                // and are skipped later by the summaries.
                return result != null && result.SchemaVersion == 1 && result.Profiles != null ? result : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims the key and returns null for blank keys, for keys over 160 characters after
        /// trimming, and for keys containing CR, LF or NUL. For example, "  Spa  " becomes "Spa".
        /// </summary>
        private static string Key(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string text = value.Trim();
            return text.Length <= 160 && text.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0 ? text : null;
        }
        /// <summary>
        /// Passes the value through NativePlanIdentity.Vehicle and then applies the same length and
        /// character rules as Key.
        /// </summary>
        private static string VehicleKey(string value)
        {
            return Key(NativePlanIdentity.Vehicle(value));
        }

        /// <summary>
        /// Maps any case of all, left, right or none to lower case. Everything else, null included,
        /// becomes "unknown", which FitDynamicModel skips.
        /// </summary>
        private static string Tyres(string value)
        {
            value = (value ?? string.Empty).Trim().ToLowerInvariant();
            return value == "all" || value == "left" || value == "right" || value == "none"
                ? value
                : "unknown";
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        /// <summary>
        /// Keeps multipliers from 0 to 10 inclusive and maps NaN, infinity and values outside that
        /// range to 1. For example, 12 becomes 1. A value of 0 is kept, and callers treat it as
        /// unknown.
        /// </summary>
        private static double UsageMultiplier(double value)
        {
            return Finite(value) && value >= 0 && value <= 10 ? value : 1;
        }

        /// <summary>
        /// Expects a sorted, non-empty list, and every caller sorts and checks the count first. For
        /// example, {1, 3, 4, 8} gives (3 + 4) / 2 = 3.5.
        /// </summary>
        private static double Median(List<double> values)
        {
            int middle = values.Count / 2;
            return values.Count % 2 == 1
                ? values[middle]
                : (values[middle - 1] + values[middle]) / 2;
        }

        /// <summary>
        /// Returns the largest tick value across all six sample lists of a profile, or 0 when they
        /// hold nothing. Profile eviction ranks profiles by this value.
        /// </summary>
        private static long Newest(MemoryProfile profile)
        {
            long result = 0;
            if (profile != null && profile.Samples != null)
            {
                foreach (MemorySample sample in profile.Samples)
                {
                    if (sample != null)
                    {
                        result = Math.Max(result, sample.RecordedUtcTicks);
                    }
                }
            }

            if (profile != null && profile.LmuServiceSamples != null)
            {
                foreach (LmuServiceSample sample in profile.LmuServiceSamples)
                {
                    if (sample != null)
                    {
                        result = Math.Max(result, sample.RecordedUtcTicks);
                    }
                }
            }

            if (profile != null && profile.DamageRepairSamples != null)
            {
                foreach (DamageRepairSample sample in profile.DamageRepairSamples)
                {
                    if (sample != null)
                    {
                        result = Math.Max(result, sample.RecordedUtcTicks);
                    }
                }
            }

            if (profile != null && profile.PaceSamples != null)
            {
                foreach (PaceSample sample in profile.PaceSamples)
                {
                    if (sample != null)
                    {
                        result = Math.Max(result, sample.RecordedUtcTicks);
                    }
                }
            }

            if (profile != null && profile.BrakeZones != null)
            {
                foreach (BrakeZoneSample sample in profile.BrakeZones)
                {
                    if (sample != null)
                    {
                        result = Math.Max(result, sample.RecordedUtcTicks);
                    }
                }
            }

            if (profile != null && profile.StrategySamples != null)
            {
                foreach (StrategySample sample in profile.StrategySamples)
                {
                    if (sample != null)
                    {
                        result = Math.Max(result, sample.RecordedUtcTicks);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves name under root and throws InvalidDataException when the result lies outside
        /// it. This catches names with ".." or rooted paths.
        /// </summary>
        private static string SafeChild(string root, string name)
        {
            string fullRoot = Path.GetFullPath(root);
            string result = Path.GetFullPath(Path.Combine(fullRoot, name));
            // Appending the separator keeps a sibling such as "cfg2" from passing as a child of
            // "cfg". The comparison ignores case.
            string prefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                            Path.DirectorySeparatorChar;
            if (!result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Team Pitwall-configuratiepad is onveilig.");
            }

            return result;
        }

        /// <summary>
        /// Root of the stored JSON. Read accepts only SchemaVersion 1 with a non-null profile list.
        /// </summary>
        internal sealed class MemoryDocument
        {
            public int SchemaVersion { get; set; }
            public List<MemoryProfile> Profiles { get; set; }
        }

        /// <summary>
        /// One track and vehicle pair. Any list may be null in loaded data: Record methods create
        /// lists on demand, and the summaries and Newest accept null.
        /// </summary>
        internal sealed class MemoryProfile
        {
            public string TrackKey { get; set; }
            public string VehicleKey { get; set; }
            public List<MemorySample> Samples { get; set; }
            public List<LmuServiceSample> LmuServiceSamples { get; set; }
            public List<DamageRepairSample> DamageRepairSamples { get; set; }
            public List<PaceSample> PaceSamples { get; set; }
            public List<BrakeZoneSample> BrakeZones { get; set; }
            public List<StrategySample> StrategySamples { get; set; }
        }

        /// <summary>
        /// One stored pit stop. The known flags tell whether the fuel and swap values can be used,
        /// since 0 and false are also the values stored for unknown data.
        /// </summary>
        internal sealed class MemorySample
        {
            public double PitSeconds { get; set; }
            public bool FuelKnown { get; set; }
            public double FuelAddedLitres { get; set; }
            public string Tyres { get; set; }
            public bool DriverSwapKnown { get; set; }
            public bool DriverSwap { get; set; }
            public long RecordedUtcTicks { get; set; }
        }

        /// <summary>
        /// One service stop, deduplicated by SourceKey. Only StopSeconds and RecordedUtcTicks are
        /// read by the summaries and by profile eviction.
        /// </summary>
        internal sealed class LmuServiceSample
        {
            public string SourceKey { get; set; }
            public double StopSeconds { get; set; }
            public int ChangedTyres { get; set; }
            public bool DriverSwap { get; set; }
            public long RecordedUtcTicks { get; set; }
        }

        /// <summary>
        /// One repair duration in seconds, rounded to two decimals when recorded.
        /// </summary>
        internal sealed class DamageRepairSample
        {
            public double RepairSeconds { get; set; }
            public long RecordedUtcTicks { get; set; }
        }

        internal sealed class PaceSample
        {
            /// <summary>
            /// The default of 1 means a stored lap without this field deserializes as unscaled
            /// wear, which FitPaceModel then divides out as 1.
            /// </summary>
            public PaceSample()
            {
                TyreWearMultiplier = 1;
            }

            public int LapNumber { get; set; }
            public double LapSeconds { get; set; }
            public double FuelLitres { get; set; }
            public double FuelUsedLitres { get; set; }
            public double TyreRemainingPercent { get; set; }
            public double TyreWearMultiplier { get; set; }
            public long RecordedUtcTicks { get; set; }
        }
        /// <summary>
        /// A merged zone rather than a single event. Count is the number of merged points, capped
        /// at 1000, and ticks record the last merge.
        /// </summary>
        internal sealed class BrakeZoneSample
        {
            public double ProgressPercent { get; set; }
            public int Sector { get; set; }
            public double MaximumSpeedKmh { get; set; }
            public int Count { get; set; }
            public long RecordedUtcTicks { get; set; }
        }
        /// <summary>
        /// One reduced race report. The fuel and tyre rates are stored at the 1x multiplier, and
        /// each Known flag gates its value in SummarizeStrategy.
        /// </summary>
        internal sealed class StrategySample
        {
            public int CleanLaps { get; set; }
            public int Stops { get; set; }
            public bool PaceKnown { get; set; }
            public double AverageLapSeconds { get; set; }
            public double ConsistencySeconds { get; set; }
            public bool FuelKnown { get; set; }
            public double FuelPerLap { get; set; }
            public bool TyreKnown { get; set; }
            public double TyreWearPerLap { get; set; }
            public bool PitDeltaKnown { get; set; }
            public double PitDeltaSeconds { get; set; }
            public bool TrafficKnown { get; set; }
            public double TrafficLossSeconds { get; set; }
            public long RecordedUtcTicks { get; set; }
        }
    }
}
