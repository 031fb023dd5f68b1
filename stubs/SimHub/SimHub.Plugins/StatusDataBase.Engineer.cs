// Stand-in of SimHub's normalised game data (SimHub can't be had here): the brake, tyre and track
// fields the Engineer's readers use. Temperatures in °C, pressures in psi, wear as remaining tread
// in percent, AccelerationSurge in g (negative while braking), Brake in percent.
namespace GameReaderCommon
{
    public partial class StatusDataBase
    {
        public double Brake { get; set; }
        public int ABSActive { get; set; }
        public double AccelerationSurge { get; set; }
        public double BrakeTemperatureFrontLeft { get; set; }
        public double BrakeTemperatureFrontRight { get; set; }
        public double BrakeTemperatureRearLeft { get; set; }
        public double BrakeTemperatureRearRight { get; set; }
        public double TyreTemperatureFrontLeft { get; set; }
        public double TyreTemperatureFrontRight { get; set; }
        public double TyreTemperatureRearLeft { get; set; }
        public double TyreTemperatureRearRight { get; set; }
        public double TyrePressureFrontLeft { get; set; }
        public double TyrePressureFrontRight { get; set; }
        public double TyrePressureRearLeft { get; set; }
        public double TyrePressureRearRight { get; set; }
        public double TyreWearFrontLeft { get; set; }
        public double TyreWearFrontRight { get; set; }
        public double TyreWearRearLeft { get; set; }
        public double TyreWearRearRight { get; set; }
        public string CarClass { get; set; }
    }
}
