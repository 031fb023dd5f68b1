/*
 * Keeps the most recently accepted telemetry (DATA) and car list (CARS) from a single active
 * source node, guarded by one lock so packets and snapshot reads can come from different threads.
 * TryApplyPacket validates the receive time, parses the packet through TeamPitwallProtocolV1 and,
 * under the lock, lets AcceptSource decide whether the sender is or becomes the active source.
 * Changing source wipes the stored frames and sequence counters. After that, each feed only
 * accepts strictly increasing sequence numbers. GetSnapshot returns copies of whichever feeds are
 * still fresh, and Reset drops both the source and the frames.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Houdt de laatst geaccepteerde DATA/CARS-momentopname van de actieve rijdersbron bij.
    /// Er wordt niets opnieuw uitgezonden en de netwerktransport-API blijft buiten deze logica.
    /// </summary>
    public sealed class TeamPitwallOfflineState
    {
        /// <summary>
        /// Passed to the protocol parser for every packet and supplies the event and team ids
        /// reported in snapshots.
        /// </summary>
        private readonly TeamPitwallIdentity _identity;
        /// <summary>
        /// Decides the source policy in AcceptSource: the default role and Driver accept only the
        /// local node, and every other role follows the takeover and priority rules.
        /// </summary>
        private readonly TeamPitwallRole _role;
        private readonly string _localNodeId;
        private readonly string _carId;
        private readonly object _sync = new object();
        /// <summary>
        /// Empty means no active source yet, which lets the next packet from any node take over
        /// under non-driver roles.
        /// </summary>
        private string _activeSourceNodeId = string.Empty;
        /// <summary>
        /// Updated only when a packet is fully applied, and compared against the next packet's
        /// receive time to decide whether a stale source may be replaced.
        /// </summary>
        private DateTime _activeSourceSeenUtc = DateTime.MinValue;
        /// <summary>
        /// Priority of the active source from its latest DATA packet, from 0 to 3 as computed by
        /// SourcePriority, and 0 after a takeover through a CARS packet.
        /// </summary>
        private int _activeSourcePriority;
        private TeamTelemetryFrame _telemetry;
        private DateTime _dataReceivedUtc = DateTime.MinValue;
        private DateTime _carsReceivedUtc = DateTime.MinValue;
        /// <summary>
        /// Starting at -1 lets a first packet with sequence 0 through, because only values greater
        /// than the last one are accepted.
        /// </summary>
        private long _lastDataSequence = -1L;
        private long _lastCarsSequence = -1L;
        /// <summary>
        /// Never null: ClearFrames and CloneCars always return an array, so GetSnapshot can read
        /// Length without a check.
        /// </summary>
        private TeamCarFrame[] _cars = new TeamCarFrame[0];

        /// <summary>
        /// Role is stored without checks, while both ids must be non-blank, within 128 or 64
        /// characters, and free of '|', CR and LF.
        /// </summary>
        public TeamPitwallOfflineState(TeamPitwallIdentity identity, TeamPitwallRole role, string localNodeId, string carId)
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
        /// Returns false with a Dutch error message and leaves state untouched for a bad time, an
        /// unknown prefix or a parse failure, and returns true with an empty error once the frame
        /// is stored.
        /// </summary>
        public bool TryApplyPacket(string packet, DateTime receivedUtc, out string error)
        {
            // A DateTime.MinValue or a time whose Kind is Local or Unspecified is rejected before
            // any parsing happens.
            if (!ValidUtc(receivedUtc))
            {
                error = "Ontvangsttijd moet een geldige UTC-tijd zijn.";
                return false;
            }
            TeamTelemetryFrame telemetry;
            TeamCarsFrame cars;
            string sourceNodeId;
            long sequence;
            bool isData;
            // The prefix is matched ordinally and case-sensitively, so "data|" falls through to
            // the unknown-packet branch, and a null packet lands there too.
            if (packet != null && packet.StartsWith("DATA|", StringComparison.Ordinal))
            {
                if (!TeamPitwallProtocolV1.TryParseData(packet, _identity, out telemetry, out error)) return false;
                // The unused frame variable is set to null so both out-branches leave every local
                // definitely assigned for the shared code below.
                cars = null;
                sourceNodeId = telemetry.SourceNodeId;
                sequence = telemetry.Sequence;
                isData = true;
            }
            else if (packet != null && packet.StartsWith("CARS|", StringComparison.Ordinal))
            {
                if (!TeamPitwallProtocolV1.TryParseCarsFrame(packet, _identity, out cars, out error)) return false;
                telemetry = null;
                sourceNodeId = cars.SourceNodeId;
                sequence = cars.Sequence;
                isData = false;
            }
            else { error = "Onbekend Team Pitwall-pakket."; return false; }

            // Source selection, clearing and the sequence check run under one lock, so a
            // concurrent GetSnapshot never sees a new source paired with the old source's frames.
            lock (_sync)
            {
                bool switched;
                if (!AcceptSource(
                    sourceNodeId,
                    receivedUtc,
                    isData,
                    isData ? SourcePriority(telemetry) : 0,
                    out switched))
                { error = "Pakket komt niet van de actieve rijdersbron."; return false; }
                // Clearing resets both sequence counters to -1, so a new source whose sequence
                // numbers are lower than the old source's still gets accepted.
                if (switched) ClearFrames();
                if (isData)
                {
                    // Example: if the last DATA sequence was 41, another 41 is rejected as a
                    // duplicate and 42 is stored. AcceptSource has already run by this point, so
                    // any source or priority change it made stays even when the packet is rejected
                    // here.
                    if (sequence <= _lastDataSequence)
                    { error = "Verouderd of dubbel DATA-pakket."; return false; }
                    _lastDataSequence = sequence;
                    // Stores a copy so later changes to the parsed frame object do not alter the
                    // cached state.
                    _telemetry = CloneTelemetry(telemetry);
                    _dataReceivedUtc = receivedUtc;
                }
                else
                {
                    if (sequence <= _lastCarsSequence)
                    { error = "Verouderd of dubbel CARS-pakket."; return false; }
                    _lastCarsSequence = sequence;
                    _cars = CloneCars(cars.Cars);
                    _carsReceivedUtc = receivedUtc;
                }
                // Set for both feeds, so CARS packets alone keep the active source from being
                // taken over.
                _activeSourceSeenUtc = receivedUtc;
                error = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// An invalid time throws here, unlike TryApplyPacket, which reports it through its return
        /// value.
        /// </summary>
        public TeamPitwallStateSnapshot GetSnapshot(DateTime nowUtc)
        {
            if (!ValidUtc(nowUtc)) throw new ArgumentException("Momentopname vereist een geldige UTC-tijd.", "nowUtc");
            lock (_sync)
            {
                // Freshness is judged separately for each feed against the caller's clock, so one
                // feed can be fresh while the other is stale.
                bool dataFresh = _telemetry != null && TeamPitwallProtocolV1.IsFeedFresh(_dataReceivedUtc, nowUtc);
                bool carsFresh = _cars.Length > 0 && TeamPitwallProtocolV1.IsFeedFresh(_carsReceivedUtc, nowUtc);
                // The receive times are always reported, even for stale feeds, while stale content
                // comes back as null telemetry or an empty car array.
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
        /// Also clears the sequence counters, so afterwards any node permitted by the role can
        /// start again at any non-negative sequence.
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
        /// Reports through switched whether the active node id changed, and the caller then clears
        /// the frames. This method only updates source and priority state and does not check
        /// sequence numbers.
        /// </summary>
        private bool AcceptSource(string sourceNodeId, DateTime receivedUtc, bool isData, int sourcePriority, out bool switched)
        {
            switched = false;
            // The default value of the role is treated the same as Driver, so only packets from
            // the node's own id are ever accepted.
            if (_role == default(TeamPitwallRole) || _role == TeamPitwallRole.Driver)
            {
                if (!string.Equals(sourceNodeId, _localNodeId, StringComparison.Ordinal)) return false;
                // The first accepted packet counts as a switch because the active id starts empty,
                // which clears frames that are already empty.
                switched = !string.Equals(_activeSourceNodeId, sourceNodeId, StringComparison.Ordinal);
                if (switched) _activeSourceNodeId = sourceNodeId;
                if (isData) _activeSourcePriority = sourcePriority;
                return true;
            }
            // Freshness of the active source is measured from its last applied packet to the
            // incoming packet's receive time. A takeover accepts any sender, whatever its
            // priority.
            bool takeover = string.IsNullOrEmpty(_activeSourceNodeId) ||
                !TeamPitwallProtocolV1.IsFeedFresh(_activeSourceSeenUtc, receivedUtc);
            if (takeover)
            {
                switched = !string.Equals(_activeSourceNodeId, sourceNodeId, StringComparison.Ordinal);
                if (switched) _activeSourceNodeId = sourceNodeId;
                _activeSourcePriority = isData ? sourcePriority : 0;
                return true;
            }
            // Preemption needs a DATA packet with strictly higher priority. Example: with the
            // active source at 2, another node sending priority 3 takes over, while a sender at 2
            // or lower is rejected.
            if (isData && !string.Equals(sourceNodeId, _activeSourceNodeId, StringComparison.Ordinal) &&
                sourcePriority > _activeSourcePriority)
            {
                _activeSourceNodeId = sourceNodeId;
                _activeSourcePriority = sourcePriority;
                switched = true;
                return true;
            }
            // Een actieve bron blijft actief zolang haar eigen signaalstroom recent is.
            if (isData && string.Equals(sourceNodeId, _activeSourceNodeId, StringComparison.Ordinal))
                _activeSourcePriority = sourcePriority;
            // At this point only the active node's own packets are accepted, both DATA and CARS,
            // and packets from other nodes return false.
            return string.Equals(sourceNodeId, _activeSourceNodeId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Example: a running game with live telemetry and SourceCarId "Active-Driver" scores 3
        /// because the comparison ignores case, the same state with another car id scores 2, and
        /// one of the two flags alone scores 1.
        /// </summary>
        private static int SourcePriority(TeamTelemetryFrame telemetry)
        {
            if (telemetry == null) return 0;
            if (telemetry.GameRunning && telemetry.LiveTelemetry &&
                string.Equals(telemetry.SourceCarId, "active-driver", StringComparison.OrdinalIgnoreCase))
                return 3;
            if (telemetry.GameRunning && telemetry.LiveTelemetry) return 2;
            if (telemetry.GameRunning || telemetry.LiveTelemetry) return 1;
            return 0;
        }

        /// <summary>
        /// Leaves the active source id and priority alone, which are handled by AcceptSource and
        /// Reset.
        /// </summary>
        private void ClearFrames()
        {
            _telemetry = null;
            _cars = new TeamCarFrame[0];
            _dataReceivedUtc = _carsReceivedUtc = DateTime.MinValue;
            _lastDataSequence = _lastCarsSequence = -1L;
        }
        /// <summary>
        /// Copies each property onto a new frame object. Track map points get new element objects
        /// through CloneTrackMapPoints, while the remaining properties are assigned directly.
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
        /// Null or empty input becomes a new empty array, and null elements stay null at the same
        /// index, so the copy always has the same length as the input.
        /// </summary>
        private static TeamTrackMapPoint[] CloneTrackMapPoints(TeamTrackMapPoint[] values)
        {
            if (values == null || values.Length == 0) return new TeamTrackMapPoint[0];
            TeamTrackMapPoint[] result = new TeamTrackMapPoint[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                TeamTrackMapPoint point = values[i];
                result[i] = point == null ? null : new TeamTrackMapPoint
                {
                    X = point.X,
                    Y = point.Y,
                    Sector = point.Sector,
                    Progress = point.Progress
                };
            }
            return result;
        }

        /// <summary>
        /// Null or empty input gives a new empty array, which keeps the non-null invariant of
        /// _cars.
        /// </summary>
        private static TeamCarFrame[] CloneCars(TeamCarFrame[] values)
        {
            if (values == null || values.Length == 0) return new TeamCarFrame[0];
            TeamCarFrame[] result = new TeamCarFrame[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                TeamCarFrame car = values[i];
                result[i] = new TeamCarFrame {
                    Name = car.Name,
                    TeamName = car.TeamName,
                    CarName = car.CarName,
                    ClassName = car.ClassName,
                    CarNumber = car.CarNumber,
                    Position = car.Position,
                    PositionInClass = car.PositionInClass,
                    CurrentLap = car.CurrentLap,
                    LastLapSeconds = car.LastLapSeconds,
                    BestLapSeconds = car.BestLapSeconds,
                    GapToLeader = car.GapToLeader,
                    TrackPositionPercent = car.TrackPositionPercent,
                    InPit = car.InPit,
                    IsPlayer = car.IsPlayer
                };
            }
            return result;
        }

        /// <summary>
        /// Accepts only Kind Utc and rejects DateTime.MinValue, which the fields use as the "never
        /// received" marker.
        /// </summary>
        private static bool ValidUtc(DateTime value) { return value != DateTime.MinValue && value.Kind == DateTimeKind.Utc; }
        /// <summary>
        /// Example: "node-1" passes with a maximum of 128, while an empty string, whitespace only,
        /// or a value containing '|', '\r' or '\n' fails, so ids cannot contain the '|' used in the
        /// packet prefixes or break a line.
        /// </summary>
        private static bool SafeIdentifier(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength) return false;
            return value.IndexOf('|') < 0 && value.IndexOf('\r') < 0 && value.IndexOf('\n') < 0;
        }
    }
}
