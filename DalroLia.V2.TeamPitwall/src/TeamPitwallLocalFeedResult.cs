namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// The two FEED messages a local feed probe got back from the server: the driver's DATA and
    /// its CARS list, as the pitwall received them.
    /// </summary>
    public sealed class TeamPitwallLocalFeedResult
    {
        public TeamPitwallLocalFeedResult(TeamPitwallServerMessage dataMessage, TeamPitwallServerMessage carsMessage)
        {
            DataMessage = dataMessage;
            CarsMessage = carsMessage;
        }

        public TeamPitwallServerMessage DataMessage { get; private set; }
        public TeamPitwallServerMessage CarsMessage { get; private set; }
    }
}
