/*
 * Two flag and signal snapshots. ModuleIFlagsTelemetrySnapshot holds a few bare booleans.
 * ModuleRaceSignalTelemetrySnapshot gives every value except the timestamp a companion bool named
 * ...Available, and adds sector yellows, game phase and safety car. Neither has logic, so unset
 * values stay false or zero.
 */
using System;

namespace DalroLia.V2.Contracts
{
    /// <summary>
    /// With no availability flags here, a false property cannot tell an inactive signal from one
    /// that was never filled in.
    /// </summary>
    public sealed class ModuleIFlagsTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }

        public bool GameRunning { get; set; }

        public bool EngineStarted { get; set; }

        public bool PitLimiterOn { get; set; }

        public bool RedFlag { get; set; }

        public bool YellowFlag { get; set; }

        public bool BlueFlag { get; set; }

        public bool GreenFlag { get; set; }

        public bool SpotterLeft { get; set; }

        public bool SpotterRight { get; set; }
    }

    /// <summary>
    /// The type does not tie any ...Available flag to its value: each is set on its own, so the
    /// producer and reader decide whether a value is read when its flag is false.
    /// </summary>
    public sealed class ModuleRaceSignalTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }

        public bool PitLimiterAvailable { get; set; }

        public bool PitLimiterOn { get; set; }

        public bool SpotterLeftAvailable { get; set; }

        public bool SpotterLeft { get; set; }

        public bool SpotterRightAvailable { get; set; }

        public bool SpotterRight { get; set; }

        /// <summary>
        /// Unlike the other availability flags, this one has no single value of its own beside it.
        /// </summary>
        public bool FlagsAvailable { get; set; }

        public bool RedFlagAvailable { get; set; }

        public bool RedFlag { get; set; }

        public bool YellowFlagAvailable { get; set; }

        public bool YellowFlag { get; set; }

        public bool Sector1YellowAvailable { get; set; }

        public bool Sector1Yellow { get; set; }

        public bool Sector2YellowAvailable { get; set; }

        public bool Sector2Yellow { get; set; }

        public bool Sector3YellowAvailable { get; set; }

        public bool Sector3Yellow { get; set; }

        public bool BlueFlagAvailable { get; set; }

        public bool BlueFlag { get; set; }

        public bool GreenFlagAvailable { get; set; }

        public bool GreenFlag { get; set; }

        public bool GamePhaseAvailable { get; set; }

        /// <summary>
        /// A plain int with no range check, and the type gives no mapping from its numbers to
        /// phases.
        /// </summary>
        public int GamePhase { get; set; }

        public bool PrivateQualifyingAvailable { get; set; }

        public bool PrivateQualifying { get; set; }

        public bool WhiteFlagAvailable { get; set; }

        public bool WhiteFlag { get; set; }

        public bool BlackFlagAvailable { get; set; }

        public bool BlackFlag { get; set; }

        public bool CheckeredFlagAvailable { get; set; }

        public bool CheckeredFlag { get; set; }

        public bool SafetyCarAvailable { get; set; }

        public bool SafetyCarActive { get; set; }
    }
}
