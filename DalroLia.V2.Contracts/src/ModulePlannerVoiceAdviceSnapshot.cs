/*
 * Bundles planner voice-advice state into one mutable object with no constructor logic, so callers
 * assign every field themselves.
 */
namespace DalroLia.V2.Contracts {
    public sealed class ModulePlannerVoiceAdviceSnapshot {
        public bool HasStintPlan { get; set; }
        public bool TelemetryFresh { get; set; }
        public double TelemetryAgeSeconds { get; set; }
        public bool RaceSession { get; set; }
        /// <summary>
        /// Nothing here ties AdviceAvailable to AdviceMessage; the message stays null unless set,
        /// whatever the flag holds.
        /// </summary>
        public bool AdviceAvailable { get; set; }
        public string AdviceMessage { get; set; }
        public string ReplanReason { get; set; }
        public int ConfidencePercent { get; set; }
        public double RangeLaps { get; set; }
        public double PlannedStintRemainingSeconds { get; set; }
        public double ReferenceLapSeconds { get; set; }
        public string LimitingResource { get; set; }
        public int PitStops { get; set; }
    }
}
