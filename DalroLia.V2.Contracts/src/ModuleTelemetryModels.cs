/*
 * Interfaces a module uses to reach its host. IModuleContext supplies the module id, configuration
 * and data directories, and a logger. Each reader interface covers one telemetry area, such as
 * brakes, energy, laps, session, strategy, tyres or vehicle identity. Every reader except
 * IModuleDebriefContextReader follows the Try pattern: a bool result, with the value in an out
 * parameter. Two bridges also act on the host: one dispatches a control deck command by id, and
 * the other applies a pit fuel target, and each returns a ModuleActionResult.
 */
using System;

namespace DalroLia.V2.Contracts
{
    public interface IModuleBrakeTelemetryReader
    {
        bool TryReadBrakeTelemetry(out ModuleBrakeTelemetrySnapshot snapshot);
    }

    public interface IModuleContentTelemetryReader
    {
        bool TryReadContentTelemetry(out ModuleContentTelemetrySnapshot snapshot);
    }

    public interface IModuleContext
    {
        string ModuleId { get; }
        string ConfigurationDirectory { get; }
        string DataDirectory { get; }
        IModuleLogger Logger { get; }
    }

    public interface IModuleControlDeckCommandBridge
    {
        string ControlDeckCommandDirectory { get; }
        ModuleActionResult DispatchControlDeckCommand(string commandId);
    }

    /// <summary>
    /// Unlike the Try readers, this returns a context object directly, with no success flag.
    /// </summary>
    public interface IModuleDebriefContextReader
    {
        ModuleDebriefContext ReadDebriefContext();
    }

    public interface IModuleEnergyTelemetryReader
    {
        bool TryReadVirtualEnergyPercent(out double percent);
    }

    public interface IModuleEngineerStrategyReader
    {
        bool TryReadEngineerStrategy(out ModuleEngineerStrategySnapshot snapshot);
    }

    public interface IModuleEngineerVoiceReader
    {
        bool TryReadEngineerVoice(out ModuleEngineerVoiceSnapshot snapshot);
    }

    public interface IModuleLapQualityTelemetryReader
    {
        bool TryReadLapQuality(out ModuleLapQualityTelemetrySnapshot snapshot);
    }

    /// <summary>
    /// Last and best lap times are read separately, each in seconds.
    /// </summary>
    public interface IModuleLapTimeTelemetryReader
    {
        bool TryReadLastLapSeconds(out double seconds);
        bool TryReadBestLapSeconds(out double seconds);
    }

    public interface IModuleLmuStrategyReader
    {
        bool TryReadLmuStrategy(out ModuleLmuStrategySnapshot snapshot);
    }

    /// <summary>
    /// Only Error takes an exception alongside its message.
    /// </summary>
    public interface IModuleLogger
    {
        void Information(string message);
        void Warning(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// TryReadPitMenu follows the Try pattern, while ApplyPitFuelTarget reports its outcome as a
    /// result object.
    /// </summary>
    public interface IModulePitMenuBridge
    {
        bool TryReadPitMenu(out ModulePitMenuSnapshot snapshot);
        ModuleActionResult ApplyPitFuelTarget(ModulePitFuelTarget target);
    }

    public interface IModuleRaceSignalTelemetryReader
    {
        bool TryReadRaceSignals(out ModuleRaceSignalTelemetrySnapshot snapshot);
    }

    public interface IModuleRejoinVoiceReader
    {
        bool TryReadRejoinVoice(out ModuleRejoinVoiceSnapshot snapshot);
    }

    /// <summary>
    /// The session type comes back as a string and the time left in seconds.
    /// </summary>
    public interface IModuleSessionTelemetryReader
    {
        bool TryReadSessionType(out string sessionType);
        bool TryReadSessionTimeLeftSeconds(out double seconds);
    }

    public interface IModuleStrategyTelemetryReader
    {
        bool TryReadMaxFuelLitres(out double maxFuelLitres);
        bool TryReadTotalLaps(out int totalLaps);
    }

    public interface IModuleTelemetryReader
    {
        bool TryReadSpeedKmh(out double speedKmh);
        bool TryReadFuelLitres(out double fuelLitres);
        bool TryReadFuelPerLap(out double fuelPerLap);
        bool TryReadCurrentLap(out int currentLap);
    }

    public interface IModuleTyreTelemetryReader
    {
        bool TryReadTyreTelemetry(out ModuleTyreTelemetrySnapshot snapshot);
    }

    public interface IModuleVehicleIdentityReader
    {
        bool TryReadVehicleKey(out string vehicleKey);
    }
}
