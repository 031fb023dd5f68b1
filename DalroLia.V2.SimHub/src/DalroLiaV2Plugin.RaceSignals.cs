using System;
using DalroLia.V2.Contracts;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    public partial class DalroLiaV2Plugin
    {
        /// <summary>
        /// The race-signal reader handed to ModuleHost: pit limiter, spotter and flags from
        /// SimHub's game data of the current frame, the game phase and its red flag (phase 7) from
        /// LMU's native scoring when the frame has it. Sector yellows and safety car stay
        /// unavailable. Null without a running game.
        /// </summary>
        private ModuleRaceSignalTelemetrySnapshot ReadRaceSignals()
        {
            StatusDataBase d = Data();
            if (d == null) return null;
            int? phase = NativeGamePhase();
            return new ModuleRaceSignalTelemetrySnapshot
            {
                TimestampUtc = _frameUtc,
                PitLimiterAvailable = true, PitLimiterOn = d.PitLimiterOn != 0,
                SpotterLeftAvailable = true, SpotterLeft = d.SpotterCarLeft != 0,
                SpotterRightAvailable = true, SpotterRight = d.SpotterCarRight != 0,
                FlagsAvailable = true,
                GamePhaseAvailable = phase.HasValue, GamePhase = phase ?? 0,
                RedFlagAvailable = phase.HasValue, RedFlag = phase == SessionStoppedPhase,
                YellowFlagAvailable = true, YellowFlag = d.Flag_Yellow != 0,
                BlueFlagAvailable = true, BlueFlag = d.Flag_Blue != 0,
                GreenFlagAvailable = true, GreenFlag = d.Flag_Green != 0,
                BlackFlagAvailable = true, BlackFlag = d.Flag_Black != 0,
                CheckeredFlagAvailable = true, CheckeredFlag = d.Flag_Checkered != 0
            };
        }
    }
}
