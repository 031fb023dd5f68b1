/*
 * Describes one tyre telemetry reading in groups: temperatures, pressures, wear, flat signals and
 * detached signals. Each group has its own Has flag, and the first three also carry unit or source
 * strings. All properties are set independently with no checks between them, so nothing ties a
 * group's values to its flag.
 */
using System;

namespace DalroLia.V2.Contracts {
    public sealed class ModuleTyreTelemetrySnapshot {
        public DateTime TimestampUtc { get; set; }
        public String VehicleKey { get; set; }
        public Boolean HasTemperatures { get; set; }
        public String TemperatureUnit { get; set; }
        public String TemperatureSource { get; set; }
        public Double TemperatureFrontLeftC { get; set; }
        public Double TemperatureFrontRightC { get; set; }
        public Double TemperatureRearLeftC { get; set; }
        public Double TemperatureRearRightC { get; set; }
        /// <summary>
        /// An unset pressure reads as 0, so a zero pressure alone cannot show whether data arrived;
        /// HasPressures carries that distinction.
        /// </summary>
        public Boolean HasPressures { get; set; }
        public String PressureUnit { get; set; }
        public String PressureSource { get; set; }
        public Double PressureFrontLeft { get; set; }
        public Double PressureFrontRight { get; set; }
        public Double PressureRearLeft { get; set; }
        public Double PressureRearRight { get; set; }
        public Boolean HasWear { get; set; }
        public String WearSource { get; set; }
        /// <summary>
        /// Wear values are stored exactly as the setter receives them, with no scaling or range
        /// check here.
        /// </summary>
        public Double WearFrontLeftRaw { get; set; }
        public Double WearFrontRightRaw { get; set; }
        public Double WearRearLeftRaw { get; set; }
        public Double WearRearRightRaw { get; set; }
        public Boolean HasFlatSignals { get; set; }
        public Boolean FlatFrontLeft { get; set; }
        public Boolean FlatFrontRight { get; set; }
        public Boolean FlatRearLeft { get; set; }
        public Boolean FlatRearRight { get; set; }
        public Boolean HasDetachedSignals { get; set; }
        public Boolean DetachedFrontLeft { get; set; }
        public Boolean DetachedFrontRight { get; set; }
        public Boolean DetachedRearLeft { get; set; }
        public Boolean DetachedRearRight { get; set; }
    }
}
