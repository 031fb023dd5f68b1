using System;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The content telemetry (ModuleHost.ContentTelemetryReader): which track, car, session and
    /// driver SimHub reports, and a connection epoch that moves on whenever that identity changes.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        private readonly object _contentSync = new object();
        private string _contentFingerprint;
        private long _contentEpoch;
        private StatusDataBase _contentFrame;
        private DateTime _contentFrameUtc;

        private ModuleContentTelemetrySnapshot ReadContentTelemetry()
        {
            StatusDataBase d = Data();
            bool connected = d != null;
            string track = connected ? FirstText(d.TrackId, d.TrackName) : null;
            string vehicle = connected ? FirstText(d.CarModel) : null;
            string session = connected ? FirstText(d.SessionTypeName) : null;
            string player = connected ? FirstText(d.PlayerName) : null;
            long epoch;
            DateTime stamp;
            lock (_contentSync)
            {
                // A frame keeps the time it was first seen, so every read of one frame has one stamp.
                if (!ReferenceEquals(d, _contentFrame) || _contentFrameUtc == DateTime.MinValue)
                {
                    _contentFrame = d;
                    _contentFrameUtc = DateTime.UtcNow;
                }
                stamp = _contentFrameUtc;
                string fingerprint = ContentConnectionIdentity.Fingerprint(connected, track, null, vehicle, session, null, player);
                if (!string.Equals(fingerprint, _contentFingerprint, StringComparison.Ordinal))
                {
                    _contentFingerprint = fingerprint;
                    _contentEpoch++;
                }
                epoch = _contentEpoch;
            }
            return new ModuleContentTelemetrySnapshot
            {
                TimestampUtc = stamp,
                Connected = connected,
                ConnectionEpoch = epoch,
                ConnectionReason = connected ? "SIMHUB" : "GEEN SPEL",
                TrackIdentifier = track,
                RawTrackIdentifier = connected ? d.TrackId : null,
                TrackDisplayName = connected ? d.TrackName : null,
                RawTrackName = connected ? d.TrackName : null,
                TrackLengthMetres = connected && d.TrackLength > 0 ? d.TrackLength : (double?)null,
                TrackLengthSource = connected && d.TrackLength > 0 ? "SIMHUB" : null,
                CurrentSector = connected && d.CurrentSectorIndex > 0 ? d.CurrentSectorIndex : (int?)null,
                LapDistancePercent = connected && d.TrackPositionPercent >= 0 && d.TrackPositionPercent <= 1 ? d.TrackPositionPercent * 100d : (double?)null,
                VehicleIdentifier = vehicle,
                RawVehicleIdentifier = connected ? d.CarModel : null,
                VehicleIdentitySource = vehicle == null ? null : "SIMHUB",
                PlayerName = player,
                SessionType = session
            };
        }

        private static string FirstText(params string[] values)
        {
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return null;
        }
    }
}
