/*
 * Carries one voice clip with its cue id, role, text, volume and flags, along with internal
 * queueing fields.
 */
using System;

namespace DalroLia.V2.Voice
{
    public sealed class VoiceAudioMessage
    {
        public string CueId { get; set; }
        public string Role { get; set; }
        public string Text { get; set; }
        public byte[] Audio { get; set; }
        public int VolumePercent { get; set; }
        public bool IsRequestedAnswer { get; set; }
        public bool IsAutomaticTraffic { get; set; }
        public Func<bool> StillRelevant { get; set; }
        /// <summary>
        /// Declared volatile, so a cancellation written on one thread is seen by readers on other
        /// threads.
        /// </summary>
        internal volatile bool Cancelled;
        internal DateTime QueuedUtc;
        internal int RadioPriority;
        internal int MaximumAgeSeconds;
        internal string RadioTopic;
    }
}
