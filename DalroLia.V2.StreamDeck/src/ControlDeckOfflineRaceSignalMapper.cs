/*
 * Maps a race-signal telemetry snapshot into the Control Deck field model. Each pit-limiter and
 * spotter value is copied only when its availability flag is set; otherwise it stays null so Build
 * omits that field. Track flags collapse to one value by priority, and only these signals plus the
 * timestamp are filled.
 */
using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.StreamDeck
{
    public sealed class ControlDeckOfflineRaceSignalMapper
    {
        private readonly ControlDeckOfflineStatusModel _model = new ControlDeckOfflineStatusModel();

        public ControlDeckStatusModelResult Map(ModuleRaceSignalTelemetrySnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            var safe = new ControlDeckSafeStatusSnapshot
            {
                CapturedUtc = snapshot.TimestampUtc,
                PitLimiter = snapshot.PitLimiterAvailable ? (bool?)snapshot.PitLimiterOn : null,
                SpotterLeft = snapshot.SpotterLeftAvailable ? (bool?)snapshot.SpotterLeft : null,
                SpotterRight = snapshot.SpotterRightAvailable ? (bool?)snapshot.SpotterRight : null,
                TrackFlag = snapshot.FlagsAvailable ? SelectTrackFlag(snapshot) : ControlDeckTrackFlag.Unavailable
            };
            return _model.Build(safe);
        }

        /// <summary>
        /// Priority is red, yellow, blue, then green. With yellow and blue both set, the result is
        /// Yellow; with none set, Clear.
        /// </summary>
        private static ControlDeckTrackFlag SelectTrackFlag(ModuleRaceSignalTelemetrySnapshot snapshot)
        {
            if (snapshot.RedFlag) return ControlDeckTrackFlag.Red;
            if (snapshot.YellowFlag) return ControlDeckTrackFlag.Yellow;
            if (snapshot.BlueFlag) return ControlDeckTrackFlag.Blue;
            if (snapshot.GreenFlag) return ControlDeckTrackFlag.Green;
            return ControlDeckTrackFlag.Clear;
        }
    }
}
