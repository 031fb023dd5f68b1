/*
 * A mutable record holding an event's id, name, track, source and timestamp, with no validation.
 */
using System;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleRaceEventSnapshot
    {
        public DateTime TimestampUtc { get; set; }

        public string EventId { get; set; }

        public string DisplayName { get; set; }

        public string TrackIdentifier { get; set; }

        public string Source { get; set; }
    }
}
