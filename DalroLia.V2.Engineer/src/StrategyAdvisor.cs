/*
 * Holds the states for the fuel target and pit window advisors; in both enums NoData is zero, so
 * it is the default value.
 */
namespace DalroLia.V2.Engineer
{
    public enum FuelTargetState
    {
        NoData = 0,
        NotRace,
        MultiStopRequired,
        Calculated
    }

    public enum PitWindowAdvisorState
    {
        NoData = 0,
        NotRace,
        FinishWithoutStop,
        Wait,
        WindowApproaching,
        WindowOpen,
        BoxThisLap
    }
}
