/*
 * Assembles the content snapshot each frame from several sources. Track, car and session identity
 * come from SimHub, and a connection epoch advances whenever that identity changes. The live track
 * length and sector starts come from ContentTrackEvidenceTracker, the track profile from
 * TrackProfileStore, and opponent fuel coverage from LMU native data. All of this state is held
 * under _contentSync, so the fingerprint comparison, the evidence tracker and the profile cache
 * change together. An epoch change clears the confirmed length and sector evidence, which changes
 * the profile key and forces the profile to be resolved again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The host's content telemetry: track, vehicle and session from SimHub's data, the track
    /// profile from TrackProfileStore, the live track length once ContentTrackEvidenceTracker finds
    /// it stable, and the cars whose fuel LMU's native telemetry gives.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        /// <summary>
        /// Guards every field below, including the lazily created profile store;
        /// ReadContentTelemetry does all its stateful work under this lock.
        /// </summary>
        private readonly object _contentSync = new object();
        private readonly ContentTrackEvidenceTracker _trackEvidence = new ContentTrackEvidenceTracker();
        /// <summary>
        /// Created on first use inside the lock, under the user's Personal folder in a DalroLia2
        /// subfolder.
        /// </summary>
        private TrackProfileStore _trackProfiles;
        /// <summary>
        /// Fingerprint of the previous frame; it is null until the first frame, which is how the
        /// first-connection reason is chosen.
        /// </summary>
        private string _contentKey;
        private long _connectionEpoch;
        /// <summary>
        /// Track id plus confirmed length of the last profile lookup; the profile is resolved again
        /// only when this changes.
        /// </summary>
        private string _profileKey;
        private ModuleTrackProfileSnapshot _profile;
        private double? _confirmedLengthMetres;
        /// <summary>
        /// Sector start diagnostics detected live in the current epoch; cleared when a new epoch
        /// starts.
        /// </summary>
        private readonly List<ModuleDiagnosticValue> _sectorEvidence = new List<ModuleDiagnosticValue>();

        private ModuleContentTelemetrySnapshot ReadContentTelemetry()
        {
            DateTime now = _frameUtc;
            StatusDataBase data = Data();
            bool connected = data != null;
            // TrackId is preferred, and a null or whitespace TrackId falls back to TrackName.
            string rawTrack = data == null ? null : (string.IsNullOrWhiteSpace(data.TrackId) ? data.TrackName : data.TrackId);
            string sessionType = data == null ? null : data.SessionTypeName;
            string vehicle = data == null ? null : data.CarModel;
            string vehicleClass = data == null ? null : data.CarClass;
            string player = data == null ? null : data.PlayerName;
            double? length = data != null && data.TrackLength > 0 ? data.TrackLength : (double?)null;
            // SimHub's sector index is treated as 1-based and turned 0-based: 2 gives 1, and 0 or
            // below gives null.
            int? sector = data != null && data.CurrentSectorIndex > 0 ? data.CurrentSectorIndex - 1 : (int?)null;
            // Track position is a fraction scaled to percent, so 0.25 gives 25.
            double? lapPercent = data == null ? (double?)null : data.TrackPositionPercent * 100.0;
            lock (_contentSync)
            {
                if (_trackProfiles == null)
                    _trackProfiles = new TrackProfileStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DalroLia2"));
                // A new track, layout, car or session starts a new connection epoch.
                string key = ContentConnectionIdentity.Fingerprint(connected, rawTrack, null, vehicle, sessionType, vehicleClass, player);
                // The reason stays null on frames whose fingerprint is unchanged, so it is set
                // only on the frame that starts an epoch.
                string reason = null;
                if (!string.Equals(key, _contentKey, StringComparison.Ordinal))
                {
                    reason = _contentKey == null ? "Eerste verbinding" : connected ? "Baan, auto of sessie gewijzigd" : "Verbinding verbroken";
                    _contentKey = key;
                    _connectionEpoch++;
                    _confirmedLengthMetres = null;
                    _sectorEvidence.Clear();
                }
                // The tracker sees every frame, disconnected ones included, and flags when a
                // stable length or a sector start should be logged.
                ContentTrackEvidence evidence = _trackEvidence.Observe(connected, rawTrack, null, length, sector, lapPercent, now);
                if (evidence.LogLength) _confirmedLengthMetres = evidence.LengthMetres;
                // Sector index 1 at 33.3333 percent is stored as SectorStartPercent2 with the
                // value 33.333, formatted invariantly with up to three decimals.
                if (evidence.LogSector)
                    _sectorEvidence.Add(new ModuleDiagnosticValue
                    {
                        Name = "SectorStartPercent" + (evidence.SectorIndex + 1),
                        Value = evidence.LapDistancePercent.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        Source = "Live gedetecteerd",
                        Available = true
                    });
                // Before a length is confirmed, the key is the track id followed by a bare
                // separator. Once a length such as 5400 is confirmed, it becomes id|5400, so the
                // profile is resolved again with that length.
                string profileKey = rawTrack + "|" + _confirmedLengthMetres;
                if (!string.Equals(profileKey, _profileKey, StringComparison.Ordinal))
                {
                    _profileKey = profileKey;
                    // With no track id there is no profile; TrackName is passed along as an extra
                    // hint.
                    _profile = string.IsNullOrWhiteSpace(rawTrack) ? null
                        : _trackProfiles.Resolve(rawTrack, data == null ? null : data.TrackName, null, _confirmedLengthMetres, null);
                }
                IDictionary<string, LmuOpponentFuelReader.Fuel> fuel;
                string fuelStatus;
                // The returned fuel map is looked up by driver name below.
                fuel = LmuOpponentFuelReader.Read(_nativeSamples.Read(now), out fuelStatus);
                int opponents = 0, known = 0;
                if (data != null && data.Opponents != null)
                    foreach (Opponent opponent in data.Opponents)
                    {
                        // Null entries and the player's own car are not counted. A car counts as
                        // known when its non-null name is a key in the native fuel map.
                        if (opponent == null || opponent.IsPlayer) continue;
                        opponents++;
                        if (opponent.Name != null && fuel.ContainsKey(opponent.Name)) known++;
                    }
                // A profile from the configured source that carries a length wins over the live
                // length. Otherwise the live value is used and labelled as detected, or left null
                // when none is confirmed.
                bool configuredLength = _profile != null && _profile.Source == "DalroLia-configuratie" && _profile.LengthMetres.HasValue;
                // RawValues gets a copy of the sector list, so the snapshot does not change when
                // later frames add to or clear it.
                return new ModuleContentTelemetrySnapshot
                {
                    TimestampUtc = now,
                    Connected = connected,
                    ConnectionEpoch = _connectionEpoch,
                    ConnectionReason = reason,
                    TrackIdentifier = TrackProfileStore.NormalizeIdentifier(rawTrack),
                    RawTrackIdentifier = rawTrack,
                    TrackDisplayName = _profile == null ? null : _profile.DisplayName,
                    RawTrackName = data == null ? null : data.TrackName,
                    TrackLengthMetres = configuredLength ? _profile.LengthMetres : _confirmedLengthMetres,
                    TrackLengthSource = configuredLength ? _profile.Source : _confirmedLengthMetres.HasValue ? "Live gedetecteerd" : null,
                    SectorCount = _profile == null ? null : _profile.SectorCount,
                    CurrentSector = sector,
                    LapDistancePercent = lapPercent,
                    VehicleIdentifier = TrackProfileStore.NormalizeIdentifier(vehicle),
                    RawVehicleIdentifier = vehicle,
                    VehicleIdentitySource = vehicle == null ? null : "SimHub CarModel",
                    VehicleClass = vehicleClass,
                    PlayerName = player,
                    SessionType = sessionType,
                    OpponentFuelKnownCars = known,
                    OpponentFuelTotalCars = opponents,
                    NativeFuelCars = fuel.Count,
                    NativeFuelStatus = fuelStatus,
                    TrackProfile = _profile,
                    RawValues = new List<ModuleDiagnosticValue>(_sectorEvidence),
                    UnknownValues = new List<string>()
                };
            }
        }
    }
}
