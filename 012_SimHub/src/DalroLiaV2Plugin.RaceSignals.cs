using System;
using DalroLia.V2.Contracts;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    public partial class DalroLiaV2Plugin
    {
        /// <summary>
        /// The race-signal reader handed to ModuleHost: pit limiter, spotter and flags from
        /// SimHub's game data of the current frame. SimHub's normalised data carries no red flag,
        /// sector yellows, game phase or safety car, so those stay unavailable. Null without a
        /// running game.
        /// </summary>
        private ModuleRaceSignalTelemetrySnapshot ReadRaceSignals()
        {
            StatusDataBase d = Data();
            if (d == null) return null;
            return new ModuleRaceSignalTelemetrySnapshot
            {
                TimestampUtc = DateTime.UtcNow,
                PitLimiterAvailable = true, PitLimiterOn = d.PitLimiterOn != 0,
                SpotterLeftAvailable = true, SpotterLeft = d.SpotterCarLeft != 0,
                SpotterRightAvailable = true, SpotterRight = d.SpotterCarRight != 0,
                FlagsAvailable = true,
                YellowFlagAvailable = true, YellowFlag = d.Flag_Yellow != 0,
                BlueFlagAvailable = true, BlueFlag = d.Flag_Blue != 0,
                GreenFlagAvailable = true, GreenFlag = d.Flag_Green != 0,
                BlackFlagAvailable = true, BlackFlag = d.Flag_Black != 0,
                CheckeredFlagAvailable = true, CheckeredFlag = d.Flag_Checkered != 0
            };
        }
    }
}
