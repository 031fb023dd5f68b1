using System;

namespace DalroLia.V2.Voice
{
    /// <summary>
    /// Optional Chief coaching: the chatter a QUIET request clears and any other call may cut off.
    /// </summary>
    public static class VoiceQuietPolicy
    {
        private static readonly string[] OptionalPrefixes =
        {
            "chief_banter_", "chief_open_mic_", "chief_sector_", "chief_lap_best", "chief_lap_good",
            "chief_lap_slow", "chief_pace_", "chief_car_stable", "chief_fuel_good", "chief_push",
            "chief_start_settled"
        };

        public static bool IsOptional(string cueId)
        {
            string cue = cueId ?? string.Empty;
            foreach (string prefix in OptionalPrefixes)
                if (cue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
