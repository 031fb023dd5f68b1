using System;

namespace DalroLia.V2.Voice
{
    /// <summary>
    /// The Chief and Spotter voices that can be chosen. The defaults (GEORGE, LEWIS) are stored
    /// under the bare cue id; every other voice under its own resource prefix.
    /// </summary>
    public static class VoiceSelectionPolicy
    {
        public const string DefaultChief = "GEORGE";
        public const string DefaultSpotter = "LEWIS";
        public static readonly string[] ChiefVoices = { DefaultChief, "MAARTEN", "ARNAUD" };
        public static readonly string[] SpotterVoices = { DefaultSpotter, "FENNA", "COLETTE", "DENA" };

        public static string SanitizeChief(string voice) { return Sanitize(voice, ChiefVoices, DefaultChief); }

        public static string SanitizeSpotter(string voice) { return Sanitize(voice, SpotterVoices, DefaultSpotter); }

        /// <summary>
        /// "MAARTEN" gives "maarten.", so its clips are Assets.maarten.&lt;cue&gt;.wav. The default
        /// voices give an empty prefix.
        /// </summary>
        public static string ResourcePrefix(string voice)
        {
            string value = (voice ?? string.Empty).Trim().ToUpperInvariant();
            if (value.Length == 0 || value == DefaultChief || value == DefaultSpotter) return string.Empty;
            return value.ToLowerInvariant() + ".";
        }

        private static string Sanitize(string voice, string[] voices, string fallback)
        {
            string value = (voice ?? string.Empty).Trim().ToUpperInvariant();
            return Array.IndexOf(voices, value) >= 0 ? value : fallback;
        }
    }
}
