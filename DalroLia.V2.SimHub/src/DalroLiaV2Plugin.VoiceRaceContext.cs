/*
 * Assembles the voice race context from the current frame: position, sector times, pit state, the
 * class neighbours directly ahead and behind with their gaps, and the player's impact from LMU's
 * native sample. Gaps start as NaN and stay NaN when no car or gap is found. Returns null without
 * game data. The impact step runs under a lock after the SimHub part, comparing a fingerprint of
 * track, car, session, class and driver with the last one and bumping an epoch on change, so the
 * impact reader can take a fresh baseline.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The voice race context the host hands to the voice, engineer and planner readers: SimHub's
    /// race data of the current frame, and the player's impact from LMU's native sample.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        /// <summary>
        /// Held while the fingerprint is compared, the epoch bumped and the impact observed, so
        /// these change together.
        /// </summary>
        private readonly object _voiceRaceSync = new object();
        private readonly LmuImpactObservation _impactObservation = new LmuImpactObservation();
        /// <summary>
        /// Starts null, so the first call always counts as a change and moves the epoch from 0 to
        /// 1.
        /// </summary>
        private string _voiceConnectionFingerprint;
        private long _voiceConnectionEpoch;

        private ModuleVoiceRaceContextSnapshot ReadVoiceRaceContext()
        {
            StatusDataBase data = Data();
            if (data == null) return null;
            DateTime now = _frameUtc;
            var context = new ModuleVoiceRaceContextSnapshot
            {
                TimestampUtc = now,
                OverallPosition = data.Position,
                GapAheadSeconds = double.NaN,
                GapBehindSeconds = double.NaN,
                ClosestCarBehindGapSeconds = double.NaN,
                CarDamageMaximum = data.CarDamagesMax,
                // SimHub counts sectors from 1; the context from 0, with -1 unknown.
                CurrentSector = data.CurrentSectorIndex > 0 ? data.CurrentSectorIndex - 1 : -1,
                Sector1LastSeconds = data.Sector1LastLapTime.TotalSeconds,
                Sector2LastSeconds = data.Sector2LastLapTime.TotalSeconds,
                Sector3LastSeconds = data.Sector3LastLapTime.TotalSeconds,
                Sector1BestSeconds = data.Sector1BestLapTime.TotalSeconds,
                Sector2BestSeconds = data.Sector2BestLapTime.TotalSeconds,
                Sector3BestSeconds = data.Sector3BestLapTime.TotalSeconds,
                InPitLane = data.IsInPitLane != 0 || data.IsInPit != 0,
                CurrentLapIsValid = !data.LapInvalidated
            };
            Opponent player = null;
            List<Opponent> cars = data.Opponents ?? new List<Opponent>();
            // If several cars are flagged as the player, the last one in the list wins.
            foreach (Opponent car in cars) if (car != null && car.IsPlayer) player = car;
            if (player != null)
            {
                // Class neighbours by overall position; the name is the only identity SimHub gives.
                var inClass = new List<Opponent>();
                foreach (Opponent car in cars)
                {
                    if (car == null) continue;
                    if (car.CarClass == player.CarClass) inClass.Add(car);
                    // Any class counts here; gaps of -2.1 and 4.0 from cars behind leave 2.1.
                    if (!car.IsPlayer && car.Position > player.Position && car.GaptoPlayer.HasValue)
                        context.ClosestCarBehindGapSeconds = Min(context.ClosestCarBehindGapSeconds, Math.Abs(car.GaptoPlayer.Value));
                }
                inClass.Sort((a, b) => a.Position.CompareTo(b.Position));
                // The player always compares equal to its own class, so index is never -1 here.
                int index = inClass.IndexOf(player);
                // Overall positions 2, 5 and 9 in class with the player at 5 give index 1, class
                // position 2, and the car at 2 ahead.
                context.ClassPosition = index + 1;
                // A null or empty class still groups all such cars together above, but neighbour
                // data is flagged unavailable.
                context.ClassOpponentDataAvailable = !string.IsNullOrEmpty(player.CarClass);
                if (index > 0)
                {
                    Opponent ahead = inClass[index - 1];
                    context.ClassOpponentAheadId = context.ClassOpponentAheadName = ahead.Name;
                    // Only the pit box counts as off track; the pit lane still counts as on track
                    // but sets pitting.
                    context.ClassOpponentAheadOnTrack = !ahead.IsCarInPit;
                    context.OpponentAheadPitting = ahead.IsCarInPitLane || ahead.IsCarInPit;
                    if (ahead.GaptoPlayer.HasValue) context.GapAheadSeconds = Math.Abs(ahead.GaptoPlayer.Value);
                }
                if (index >= 0 && index + 1 < inClass.Count)
                {
                    Opponent behind = inClass[index + 1];
                    context.ClassOpponentBehindId = context.ClassOpponentBehindName = behind.Name;
                    context.ClassOpponentBehindOnTrack = !behind.IsCarInPit;
                    context.OpponentBehindPitting = behind.IsCarInPitLane || behind.IsCarInPit;
                    if (behind.GaptoPlayer.HasValue) context.GapBehindSeconds = Math.Abs(behind.GaptoPlayer.Value);
                }
            }
            lock (_voiceRaceSync)
            {
                // A new track, car, session or driver starts a new connection epoch, so the impact
                // readers take a fresh baseline.
                string fingerprint = ContentConnectionIdentity.Fingerprint(true, data.TrackId, null, data.CarModel,
                    data.SessionTypeName, player == null ? null : player.CarClass, data.PlayerName);
                // Any change, even back to an earlier fingerprint, gives a new epoch number.
                if (fingerprint != _voiceConnectionFingerprint) { _voiceConnectionFingerprint = fingerprint; _voiceConnectionEpoch++; }
                DateTime received;
                // received is when the native sample was captured, which can be earlier than now.
                object native = _nativeSamples.Read(now, out received);
                string status;
                context.Impact = _impactObservation.Observe(
                    LmuImpactReader.Read(native, received, now, _voiceConnectionEpoch, data.CarModel), now, out status);
            }
            return context;
        }

        private static double Min(double current, double value)
        {
            // NaN means no value yet: Min(NaN, 3) gives 3 and Min(3, 2) gives 2.
            return double.IsNaN(current) || value < current ? value : current;
        }
    }
}
