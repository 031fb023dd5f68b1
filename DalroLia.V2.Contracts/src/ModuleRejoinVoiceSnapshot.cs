/*
 * Holds one rejoin voice state as settable properties; the Serializable attribute lets runtime
 * serializers include the auto-property backing fields.
 */
using System;

namespace DalroLia.V2.Contracts {
    [Serializable]
    public sealed class ModuleRejoinVoiceSnapshot {
        public DateTime TimestampUtc { get; set; }
        public bool Running { get; set; }
        public bool SpotterEnabled { get; set; }
        public bool Visible { get; set; }
        public string AlertLevel { get; set; }
        public string Message { get; set; }
    }
}
