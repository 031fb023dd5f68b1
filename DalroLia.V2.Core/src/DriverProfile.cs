/*
 * Plain data holder for a driver's preferred and detected names, their detection source,
 * confirmation flag and UTC update time.
 */
using System;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core {
    public sealed class DriverProfile {
        public string PreferredName { get; set; }
        public string DetectedName { get; set; }
        public string DetectionSource { get; set; }
        public bool Confirmed { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
