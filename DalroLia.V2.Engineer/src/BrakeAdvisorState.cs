/*
 * Holds the states a brake advisor can report; NoData is zero, so it is the default value.
 */
namespace DalroLia.V2.Engineer
{
    public enum BrakeAdvisorState
    {
        NoData = 0,
        Learning,
        Monitoring,
        BrakesCold,
        BiteReady,
        FadeRisk,
        FrontLeftLag,
        FrontRightLag
    }
}
