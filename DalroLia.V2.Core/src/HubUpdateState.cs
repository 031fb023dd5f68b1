/*
 * Names seven update states, valued zero through six in declaration order.
 */
namespace DalroLia.V2.Core {
    public enum HubUpdateState { Checking, Current, Available, Downloading, Ready, Offline, Failed }
}
