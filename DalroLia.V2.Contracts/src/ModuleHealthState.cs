/*
 * Health states of a module, numbered from Stopped at zero up to Failed at four.
 */
namespace DalroLia.V2.Contracts
{
    public enum ModuleHealthState
    {
        Stopped = 0,
        Starting = 1,
        Healthy = 2,
        Warning = 3,
        Failed = 4
    }
}
