/*
 * Holds strategy decision states; NoData is zero and is the default value.
 */
namespace DalroLia.V2.Engineer
{
    public enum StrategyDecisionState
    {
        NoData = 0,
        NotRace,
        Continue,
        WindowApproaching,
        Monitor,
        BoxThisLap,
        EmergencyStop
    }
}
