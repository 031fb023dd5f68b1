/*
 * Timestamped set of plain booleans for the game and engine state, pit limiter, red, yellow, blue
 * and green flags and the left and right spotter. Unlike the race-signal snapshot, no field here
 * separates a false value from an unavailable one.
 */
using System;

namespace DalroLia.V2.Contracts;

/// <summary>
/// Bounded, local telemetry discovered by the iFlags plugin.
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
