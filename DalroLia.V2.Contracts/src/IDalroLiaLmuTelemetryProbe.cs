/*
 * Contract that probes a telemetry file path and returns a probe result.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaLmuTelemetryProbe
    {
        ModuleLmuTelemetryProbe ProbeTelemetryFile(string path);
    }

}
