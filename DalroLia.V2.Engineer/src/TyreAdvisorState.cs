/*
 * Holds tyre advisor states; NoData is zero and is the default value.
 */
namespace DalroLia.V2.Engineer
{
    public enum TyreAdvisorState
    {
        NoData = 0,
        Learning,
        Ready,
        Cold,
        Hot,
        Worn,
        CriticalWear,
        Flat,
        Detached
    }
}
