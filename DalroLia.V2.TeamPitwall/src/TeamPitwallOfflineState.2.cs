/*
 * Keeps the latest telemetry frame and car list received from a single active source node, for one
 * event and team identity, role and car. TryApplyPacket parses a DATA or CARS packet through
 * TeamPitwallProtocolV1 outside the lock. Under the lock, AcceptSource then decides whether the
 * sender is, or becomes, the active source. A source change clears both stored frames, a sequence
 * not above the last stored one is rejected, and an accepted frame is stored as a copy.
 * GetSnapshot reads under the same lock and returns copies only of feeds that IsFeedFresh still
 * reports as fresh, while Reset forgets the source choice and the frames.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Instances are shared between the packet receiver and snapshot readers, so every mutable
    /// field below is read and written only while holding _sync.
    /// </summary>
    public sealed class TeamPitwallOfflineState
    {
        private readonly TeamPitwallIdentity _identity;
        private readonly TeamPitwallRole _role;
        private readonly string _localNodeId;
        private readonly string _carId;
        /// <summary>
        /// Guards every field declared after it; AcceptSource and ClearFrames assume the caller
        /// already holds it.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Empty means no source has been chosen yet, which AcceptSource treats the same as an
        /// expired source.
        /// </summary>
        private string _activeSourceNodeId = string.Empty;
        /// <summary>
        /// Moves forward only when a packet is fully accepted, so rejected or duplicate packets
        /// from the active node do not keep it alive.
        /// </summary>
        private DateTime _activeSourceSeenUtc = DateTime.MinValue;
        /// <summary>
        /// Holds a SourcePriority value from 0 to 3 and is compared by AcceptSource when another
        /// node's DATA packet arrives.
        /// </summary>
        private int _activeSourcePriority;
        /// <summary>
        /// DateTime.MinValue marks "never received", which is why ValidUtc refuses MinValue as a
        /// receive time.
        /// </summary>
        private DateTime _dataReceivedUtc = DateTime.MinValue;
        private DateTime _carsReceivedUtc = DateTime.MinValue;
        /// <summary>
        /// Starting at -1 lets a first packet with sequence 0 or higher pass the strictly-greater
        /// check; DATA and CARS are counted separately.
        /// </summary>
        private long _lastDataSequence = -1;
        private long _lastCarsSequence = -1;
        private TeamTelemetryFrame _telemetry;
        /// <summary>
        /// An empty array rather than null, so GetSnapshot can test Length without a null check.
        /// </summary>
        private TeamCarFrame[] _cars = new TeamCarFrame[0];

        /// <summary>
        /// Throws on a null identity, a local node id that is blank or longer than 128 characters,
        /// or a car id that is blank or longer than 64 characters; either id is also refused if it
        /// contains '|', CR or LF. The role is stored unchecked.
        /// </summary>
        public TeamPitwallOfflineState(
            TeamPitwallIdentity identity,
            TeamPitwallRole role,
            string localNodeId,
            string carId)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            if (!SafeIdentifier(localNodeId, 128)) throw new ArgumentException("Lokale Team Pitwall-bron is ongeldig.", "localNodeId");
            if (!SafeIdentifier(carId, 64)) throw new ArgumentException("Team Pitwall-autonummer is ongeldig.", "carId");

            _identity = identity;
            _role = role;
            _localNodeId = localNodeId;
            _carId = carId;
        }

        /// <summary>
        /// Returns false with a Dutch message when the time is invalid, the prefix is unknown,
        /// parsing fails, the sender is not accepted as source, or the sequence is stale; on
        /// success error is empty.
        /// </summary>
        public bool TryApplyPacket(string packet, DateTime receivedUtc, out string error)
        {
            // The time must have Kind Utc and must not be MinValue, because MinValue is the "never
            // received" marker in the stored timestamps.
            if (!ValidUtc(receivedUtc))
            {
                error = "Ontvangsttijd moet een geldige UTC-tijd zijn.";
                return false;
            }

            TeamTelemetryFrame data = null;
            TeamCarsFrame cars = null;
            string sourceNodeId;
            long sequence;
            bool isData;
            // The prefix match is ordinal and case-sensitive, and a null packet falls through to
            // the unknown-packet branch.
            if (packet != null && packet.StartsWith("DATA|", StringComparison.Ordinal))
            {
                // On a parse failure the error text comes from the protocol parser unchanged.
                if (!TeamPitwallProtocolV1.TryParseData(packet, _identity, out data, out error)) return false;
                sourceNodeId = data.SourceNodeId;
                sequence = data.Sequence;
                isData = true;
            }
            else if (packet != null && packet.StartsWith("CARS|", StringComparison.Ordinal))
            {
                if (!TeamPitwallProtocolV1.TryParseCarsFrame(packet, _identity, out cars, out error)) return false;
                sourceNodeId = cars.SourceNodeId;
                sequence = cars.Sequence;
                isData = false;
            }
            else
            {
                error = "Onbekend Team Pitwall-pakket.";
                return false;
            }

            lock (_sync)
            {
                bool switched;
                // Only DATA packets carry a computed priority; CARS packets pass 0, so they can
                // never take over an active source through the priority rule.
                if (!AcceptSource(sourceNodeId, receivedUtc, isData, isData ? SourcePriority(data) : 0, out switched))
                {
                    error = "Pakket komt niet van de actieve rijdersbron.";
                    return false;
                }

                // Clearing on a switch also resets both sequence counters to -1, so the new node's
                // numbering is not compared with the old node's, and the two nodes' frames are
                // never mixed.
                if (switched) ClearFrames();

                if (isData)
                {
                    // Example: with last DATA sequence 41, a packet with 41 is rejected as a
                    // duplicate, 40 as outdated, and 42 is stored.
                    if (sequence <= _lastDataSequence)
                    {
                        error = "Verouderd of dubbel DATA-pakket.";
                        return false;
                    }

                    _lastDataSequence = sequence;
                    // A copy is stored, so the stored frame is not the object returned by the
                    // parser.
                    _telemetry = CloneTelemetry(data);
                    _dataReceivedUtc = receivedUtc;
                }
                else
                {
                    if (sequence <= _lastCarsSequence)
                    {
                        error = "Verouderd of dubbel CARS-pakket.";
                        return false;
                    }

                    _lastCarsSequence = sequence;
                    _cars = CloneCars(cars.Cars);
                    _carsReceivedUtc = receivedUtc;
                }

                // Only accepted packets refresh this time, and AcceptSource compares it with the
                // next packet's receive time to judge expiry.
                _activeSourceSeenUtc = receivedUtc;
                error = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Throws on an invalid time. Freshness is judged against nowUtc, so a stale telemetry
        /// frame becomes null and a stale or empty car list becomes an empty array, while both
        /// receive times are reported regardless.
        /// </summary>
        public TeamPitwallStateSnapshot GetSnapshot(DateTime nowUtc)
        {
            if (!ValidUtc(nowUtc)) throw new ArgumentException("Momentopname vereist een geldige UTC-tijd.", "nowUtc");

            lock (_sync)
            {
                // An empty stored car list counts as not fresh even when it was received recently.
                bool dataFresh = _telemetry != null && TeamPitwallProtocolV1.IsFeedFresh(_dataReceivedUtc, nowUtc);
                bool carsFresh = _cars.Length > 0 && TeamPitwallProtocolV1.IsFeedFresh(_carsReceivedUtc, nowUtc);
                return new TeamPitwallStateSnapshot
                {
                    Role = _role,
                    EventId = _identity.EventId,
                    TeamId = _identity.TeamId,
                    CarId = _carId,
                    ActiveSourceNodeId = _activeSourceNodeId,
                    DataReceivedUtc = _dataReceivedUtc,
                    CarsReceivedUtc = _carsReceivedUtc,
                    DataFresh = dataFresh,
                    CarsFresh = carsFresh,
                    Telemetry = dataFresh ? CloneTelemetry(_telemetry) : null,
                    Cars = carsFresh ? CloneCars(_cars) : new TeamCarFrame[0]
                };
            }
        }

        /// <summary>
        /// After a reset, in roles other than Manual and Driver, the next packet from any node
        /// becomes the active source.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                _activeSourceNodeId = string.Empty;
                _activeSourceSeenUtc = DateTime.MinValue;
                _activeSourcePriority = 0;
                ClearFrames();
            }
        }

        /// <summary>
        /// Must run under _sync. Sets switched only when the active node id actually changes, which
        /// tells the caller to clear the frames. In Manual and Driver roles only the local node is
        /// accepted. Other roles accept any sender while no source is set or the current one is
        /// stale, let another node take over only with a higher-priority DATA packet, and otherwise
        /// accept only the active node.
        /// </summary>
        private bool AcceptSource(
            string sourceNodeId,
            DateTime receivedUtc,
            bool isData,
            int sourcePriority,
            out bool switched)
        {
            switched = false;
            if (_role == TeamPitwallRole.Manual || _role == TeamPitwallRole.Driver)
            {
                // The first accepted local packet flips switched to true, because the active id
                // starts empty.
                if (!string.Equals(sourceNodeId, _localNodeId, StringComparison.Ordinal)) return false;
                if (!string.Equals(_activeSourceNodeId, sourceNodeId, StringComparison.Ordinal))
                {
                    _activeSourceNodeId = sourceNodeId;
                    switched = true;
                }

                // CARS packets leave the stored priority as it is.
                if (isData) _activeSourcePriority = sourcePriority;
                return true;
            }

            // Staleness is measured against the incoming packet's receive time, not the wall
            // clock.
            bool activeExpired = string.IsNullOrEmpty(_activeSourceNodeId)
                || !TeamPitwallProtocolV1.IsFeedFresh(_activeSourceSeenUtc, receivedUtc);
            if (activeExpired)
            {
                // If the same node returns after expiring, switched stays false and its stored
                // frames and sequence counters are kept.
                if (!string.Equals(_activeSourceNodeId, sourceNodeId, StringComparison.Ordinal))
                {
                    _activeSourceNodeId = sourceNodeId;
                    switched = true;
                }

                // A CARS packet that claims an expired slot sets priority 0, so any other node's
                // DATA packet with priority 1 or higher can then take over.
                _activeSourcePriority = isData ? sourcePriority : 0;
                return true;
            }

            // Takeover needs strictly higher priority: with the active node at 2, another node's
            // DATA at 3 wins, but at 2 it is rejected.
            if (!string.Equals(sourceNodeId, _activeSourceNodeId, StringComparison.Ordinal)
                && isData
                && sourcePriority > _activeSourcePriority)
            {
                _activeSourceNodeId = sourceNodeId;
                _activeSourcePriority = sourcePriority;
                switched = true;
                return true;
            }

            if (string.Equals(sourceNodeId, _activeSourceNodeId, StringComparison.Ordinal))
            {
                // The active node's own DATA can lower its priority as well as raise it.
                if (isData) _activeSourcePriority = sourcePriority;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ranks a frame as 3 when the game is running with live telemetry and the source car id is
        /// "active-driver" (case-insensitive), 2 when running and live only, 1 when just one of
        /// those flags is set, and 0 otherwise; for example GameRunning true with LiveTelemetry
        /// false gives 1.
        /// </summary>
        private static int SourcePriority(TeamTelemetryFrame telemetry)
        {
            if (telemetry == null) return 0;
            bool liveDriver = telemetry.GameRunning && telemetry.LiveTelemetry;
            bool activeDriverSource = string.Equals(
                telemetry.SourceCarId,
                "active-driver",
                StringComparison.OrdinalIgnoreCase);

            if (liveDriver && activeDriverSource) return 3;
            if (liveDriver) return 2;
            return telemetry.GameRunning || telemetry.LiveTelemetry ? 1 : 0;
        }

        /// <summary>
        /// Leaves the source id, seen time and priority untouched; callers that also need to forget
        /// the source reset those fields themselves, as Reset does.
        /// </summary>
        private void ClearFrames()
        {
            _telemetry = null;
            _cars = new TeamCarFrame[0];
            _dataReceivedUtc = DateTime.MinValue;
            _carsReceivedUtc = DateTime.MinValue;
            _lastDataSequence = -1;
            _lastCarsSequence = -1;
        }

        /// <summary>
        /// Copies field by field and returns null for null. TrackMapPoints gets a new array, but
        /// every other member is assigned directly, so a reference-typed member is shared with the
        /// source. A member added to TeamTelemetryFrame but not listed here is dropped from both
        /// the stored state and the snapshots.
        /// </summary>
        private static TeamTelemetryFrame CloneTelemetry(TeamTelemetryFrame value)
        {
            if (value == null) return null;
            return new TeamTelemetryFrame
            {
                SourceCarId = value.SourceCarId,
                SourceNodeId = value.SourceNodeId,
                Sequence = value.Sequence,
                TimestampTicks = value.TimestampTicks,
                DriverName = value.DriverName,
                TrackName = value.TrackName,
                CarName = value.CarName,
                SessionType = value.SessionType,
                GameRunning = value.GameRunning,
                LiveTelemetry = value.LiveTelemetry,
                SpeedKmh = value.SpeedKmh,
                Rpm = value.Rpm,
                Gear = value.Gear,
                FuelLitres = value.FuelLitres,
                MaxFuelLitres = value.MaxFuelLitres,
                FuelPerLap = value.FuelPerLap,
                VirtualEnergyPercent = value.VirtualEnergyPercent,
                VirtualEnergyPerLap = value.VirtualEnergyPerLap,
                VirtualEnergyLapsRemaining = value.VirtualEnergyLapsRemaining,
                SessionTimeLeftSeconds = value.SessionTimeLeftSeconds,
                LastLapSeconds = value.LastLapSeconds,
                BestLapSeconds = value.BestLapSeconds,
                RemainingLaps = value.RemainingLaps,
                DeltaSeconds = value.DeltaSeconds,
                PitLimiterOn = value.PitLimiterOn,
                InPitLane = value.InPitLane,
                TractionControl = value.TractionControl,
                AbsLevel = value.AbsLevel,
                CurrentLap = value.CurrentLap,
                TotalLaps = value.TotalLaps,
                LmuStrategyHistory = value.LmuStrategyHistory,
                LmuStrategyEstimateTotalSeconds = value.LmuStrategyEstimateTotalSeconds,
                LmuStrategyEstimateNormalSeconds = value.LmuStrategyEstimateNormalSeconds,
                LmuStrategyEstimateDamageSeconds = value.LmuStrategyEstimateDamageSeconds,
                LmuStrategyEstimatePenaltySeconds = value.LmuStrategyEstimatePenaltySeconds,
                FuelUsageMultiplier = value.FuelUsageMultiplier,
                TyreWearMultiplier = value.TyreWearMultiplier,
                LmuPlanningModel = value.LmuPlanningModel,
                TractionControlCut = value.TractionControlCut,
                TractionControlSlip = value.TractionControlSlip,
                BrakeBiasPercent = value.BrakeBiasPercent,
                AirCelsius = value.AirCelsius,
                RoadCelsius = value.RoadCelsius,
                RainPercent = value.RainPercent,
                WindKmh = value.WindKmh,
                TrackGrip = value.TrackGrip,
                SessionStatus = value.SessionStatus,
                WeatherForecast = value.WeatherForecast,
                CurrentSector = value.CurrentSector,
                Sector1LastSeconds = value.Sector1LastSeconds,
                Sector2LastSeconds = value.Sector2LastSeconds,
                Sector3LastSeconds = value.Sector3LastSeconds,
                Sector1BestSeconds = value.Sector1BestSeconds,
                Sector2BestSeconds = value.Sector2BestSeconds,
                Sector3BestSeconds = value.Sector3BestSeconds,
                BrakeFrontLeftC = value.BrakeFrontLeftC,
                BrakeFrontRightC = value.BrakeFrontRightC,
                BrakeRearLeftC = value.BrakeRearLeftC,
                BrakeRearRightC = value.BrakeRearRightC,
                TyreTemperatureFrontLeftC = value.TyreTemperatureFrontLeftC,
                TyreTemperatureFrontRightC = value.TyreTemperatureFrontRightC,
                TyreTemperatureRearLeftC = value.TyreTemperatureRearLeftC,
                TyreTemperatureRearRightC = value.TyreTemperatureRearRightC,
                TyrePressureUnit = value.TyrePressureUnit,
                TyrePressureFrontLeft = value.TyrePressureFrontLeft,
                TyrePressureFrontRight = value.TyrePressureFrontRight,
                TyrePressureRearLeft = value.TyrePressureRearLeft,
                TyrePressureRearRight = value.TyrePressureRearRight,
                TyreWearFrontLeftRaw = value.TyreWearFrontLeftRaw,
                TyreWearFrontRightRaw = value.TyreWearFrontRightRaw,
                TyreWearRearLeftRaw = value.TyreWearRearLeftRaw,
                TyreWearRearRightRaw = value.TyreWearRearRightRaw,
                DamagePercent = value.DamagePercent,
                EngineerStrategyState = value.EngineerStrategyState,
                EngineerStrategyStatus = value.EngineerStrategyStatus,
                EngineerStrategyDetail = value.EngineerStrategyDetail,
                EngineerPitWindowStatus = value.EngineerPitWindowStatus,
                EngineerPitWindowState = value.EngineerPitWindowState,
                EngineerPitWindowLimitingResource = value.EngineerPitWindowLimitingResource,
                EngineerPitWindowStintLaps = value.EngineerPitWindowStintLaps,
                EngineerPitWindowReferenceLapSeconds = value.EngineerPitWindowReferenceLapSeconds,
                EngineerFuelLockState = value.EngineerFuelLockState,
                EngineerFuelLockTargetPercent = value.EngineerFuelLockTargetPercent,
                EngineerFuelLockTargetLitres = value.EngineerFuelLockTargetLitres,
                EngineerFuelLockAddLitres = value.EngineerFuelLockAddLitres,
                EngineerFuelLockVirtualEnergyPercent = value.EngineerFuelLockVirtualEnergyPercent,
                EngineerFuelLockReservePercent = value.EngineerFuelLockReservePercent,
                EngineerFuelLockVerified = value.EngineerFuelLockVerified,
                EngineerFuelLockStatus = value.EngineerFuelLockStatus,
                EngineerBrakeState = value.EngineerBrakeState,
                EngineerTyreState = value.EngineerTyreState,
                EngineerTyreAttentionWheel = value.EngineerTyreAttentionWheel,
                EngineerTyreFrontLeftStatus = value.EngineerTyreFrontLeftStatus,
                EngineerTyreFrontRightStatus = value.EngineerTyreFrontRightStatus,
                EngineerTyreRearLeftStatus = value.EngineerTyreRearLeftStatus,
                EngineerTyreRearRightStatus = value.EngineerTyreRearRightStatus,
                EngineerFuelLapsRemaining = value.EngineerFuelLapsRemaining,
                EngineerEnergyLapsRemaining = value.EngineerEnergyLapsRemaining,
                EngineerRaceLapsRemaining = value.EngineerRaceLapsRemaining,
                TrackMapPoints = CloneTrackMapPoints(value.TrackMapPoints)
            };
        }

        /// <summary>
        /// Null and empty input both produce a new empty array, and a null entry stays null in the
        /// copy.
        /// </summary>
        private static TeamTrackMapPoint[] CloneTrackMapPoints(TeamTrackMapPoint[] values)
        {
            if (values == null || values.Length == 0) return new TeamTrackMapPoint[0];
            TeamTrackMapPoint[] clone = new TeamTrackMapPoint[values.Length];
            for (int index = 0; index < values.Length; index++)
            {
                TeamTrackMapPoint value = values[index];
                clone[index] = value == null ? null : new TeamTrackMapPoint
                {
                    X = value.X,
                    Y = value.Y,
                    Sector = value.Sector,
                    Progress = value.Progress
                };
            }

            return clone;
        }

        /// <summary>
        /// Null and empty input both produce a new empty array. Each car is rebuilt from the listed
        /// members only, so a member added to TeamCarFrame must also be added here.
        /// </summary>
        private static TeamCarFrame[] CloneCars(TeamCarFrame[] values)
        {
            if (values == null || values.Length == 0) return new TeamCarFrame[0];
            TeamCarFrame[] clone = new TeamCarFrame[values.Length];
            for (int index = 0; index < values.Length; index++)
            {
                TeamCarFrame value = values[index];
                clone[index] = new TeamCarFrame
                {
                    Name = value.Name,
                    TeamName = value.TeamName,
                    CarName = value.CarName,
                    ClassName = value.ClassName,
                    CarNumber = value.CarNumber,
                    Position = value.Position,
                    PositionInClass = value.PositionInClass,
                    CurrentLap = value.CurrentLap,
                    LastLapSeconds = value.LastLapSeconds,
                    BestLapSeconds = value.BestLapSeconds,
                    GapToLeader = value.GapToLeader,
                    TrackPositionPercent = value.TrackPositionPercent,
                    InPit = value.InPit,
                    IsPlayer = value.IsPlayer
                };
            }

            return clone;
        }

        /// <summary>
        /// Times with Local or Unspecified kind are refused even when they hold a real instant.
        /// </summary>
        private static bool ValidUtc(DateTime value) => value != DateTime.MinValue && value.Kind == DateTimeKind.Utc;

        /// <summary>
        /// Refuses null, whitespace-only and over-long values, plus any value containing '|' (the
        /// character that ends the packet prefixes) or a line break.
        /// </summary>
        private static bool SafeIdentifier(string value, int maximumLength) =>
            !string.IsNullOrWhiteSpace(value)
            && value.Length <= maximumLength
            && value.IndexOf('|') < 0
            && value.IndexOf('\r') < 0
            && value.IndexOf('\n') < 0;
    }
}
