/*
 * Provides a race event source that reports itself disabled under the fixed id "inactive" and
 * never yields an event.
 */
namespace DalroLia.V2.Core {
    using System.Security.Cryptography;
    using System.Web.Script.Serialization;
    using DalroLia.V2.Contracts;
    public sealed class InactiveRaceEventProvider : IRaceEventProvider {
        public string ProviderId {
            get { return "inactive"; }
        }
        public bool IsEnabled {
            get { return false; }
        }
        /// <summary>
        /// Always returns false with a null snapshot, so callers must check the result before
        /// touching snapshot.
        /// </summary>
        public bool TryReadEvent(out ModuleRaceEventSnapshot snapshot) {
            snapshot = null;
            return false;
        }
    }
}
