/*
 * Timestamped race-signal snapshot in which every value except the timestamp is preceded by its
 * own Available flag. It covers the pit limiter, the spotters, overall and per-sector yellows,
 * red, blue, green, white, black and checkered flags, game phase, private qualifying and the
 * safety car.
 */
using System;

namespace DalroLia.V2.Contracts;

/// <summary>
/// Bounded race signals.
/// Availability flags preserve the distinction between a known false value and an unavailable field.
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
    /// FlagsAvailable stands alone with no paired value, and each flag below still carries its own
    /// availability.
    /// </summary>
    public bool FlagsAvailable { get; set; }
    public bool RedFlagAvailable { get; set; }
    public bool RedFlag { get; set; }
    public bool YellowFlagAvailable { get; set; }
    public bool YellowFlag { get; set; }
    /// <summary>
    /// The three sector yellows sit beside the overall YellowFlag pair, each with a separate
    /// availability flag.
    /// </summary>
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
    /// Game phase is the only non-boolean signal and is kept as a raw integer.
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
    /// <summary>
    /// The paired value here is SafetyCarActive rather than a name matching its flag.
    /// </summary>
    public bool SafetyCarAvailable { get; set; }
    public bool SafetyCarActive { get; set; }
}
