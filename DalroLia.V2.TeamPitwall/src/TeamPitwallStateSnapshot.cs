using System;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Momentopname van de offline Team Pitwall-status, zoals TeamPitwallOfflineState.GetSnapshot
    /// die opbouwt en TeamPitwallPropertyView die leest.
    /// </summary>
    public sealed class TeamPitwallStateSnapshot
    {
        private TeamCarFrame[] _cars = new TeamCarFrame[0];

        public TeamPitwallRole Role { get; set; }
        public string EventId { get; set; }
        public string TeamId { get; set; }
        public string CarId { get; set; }
        public string ActiveSourceNodeId { get; set; }
        public DateTime DataReceivedUtc { get; set; }
        public DateTime CarsReceivedUtc { get; set; }
        public bool DataFresh { get; set; }
        public bool CarsFresh { get; set; }
        /// <summary>Null when the telemetry is not fresh.</summary>
        public TeamTelemetryFrame Telemetry { get; set; }
        /// <summary>Never null: the property view reads its length and entries without a check.</summary>
        public TeamCarFrame[] Cars
        {
            get { return _cars; }
            set { _cars = value ?? new TeamCarFrame[0]; }
        }
        /// <summary>Pitwall and Engineer only watch; they wait for the team's data.</summary>
        public bool IsObserver
        {
            get { return Role == TeamPitwallRole.Pitwall || Role == TeamPitwallRole.Engineer; }
        }
    }
}
