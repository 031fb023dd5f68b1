/*
 * Carries one engine evaluation as flat values that the module exposes one-to-one as properties
 * and uses for health and voice output. The Hidden factory builds the not-visible form: it keeps
 * the given state code, shows no alert or text, sets side to NONE and uses -1 for each numeric
 * reading.
 */
namespace DalroLia.V2.RejoinAssist
{
    public sealed class RejoinAssistResult
    {
        public bool Visible { get; set; }
        public string State { get; set; }
        public string AlertLevel { get; set; }
        public string Message { get; set; }
        public string Color { get; set; }
        public string Side { get; set; }
        public string NearestCar { get; set; }
        public int OffTrackWheelCount { get; set; }
        public bool TrafficDataAvailable { get; set; }
        public double DistanceMetres { get; set; }
        public double ClosingSpeedKmh { get; set; }
        public double TimeToArrivalSeconds { get; set; }
        public string Diagnostics { get; set; }

        /// <summary>
        /// The -1 readings match the unknown-value marker the engine uses when visible; the state
        /// also appears in the diagnostics text.
        /// </summary>
        public static RejoinAssistResult Hidden(string state)
        {
            return new RejoinAssistResult
            {
                Visible = false,
                State = state,
                AlertLevel = "NONE",
                Message = string.Empty,
                Color = "#00000000",
                Side = "NONE",
                NearestCar = string.Empty,
                DistanceMetres = -1.0,
                ClosingSpeedKmh = -1.0,
                TimeToArrivalSeconds = -1.0,
                Diagnostics = "Rejoin niet actief: " + state
            };
        }
    }
}
