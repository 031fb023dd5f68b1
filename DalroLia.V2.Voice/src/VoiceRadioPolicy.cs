/*
 * Ranks voice radio messages by urgency and maps cue ids to topic groups. Priority checks the
 * spotter role first, then cue-id prefix groups from most to least urgent. MaximumAgeSeconds turns
 * that rank into how many seconds a message may wait. Topic groups cues independently of priority.
 */
using System;

namespace DalroLia.V2.Voice
{
    public static class VoiceRadioPolicy
    {
        public const int OptionalPriority = 10;
        public const int CriticalPriority = 80;

        /// <summary>
        /// The checks run in order and the first match wins. For example, "chief_flag_red" returns
        /// 90 before the general "chief_flag_" rule can give 70. A requested answer only gets 60
        /// when its cue is not in a higher group. A null message returns 0.
        /// </summary>
        public static int Priority(VoiceAudioMessage message)
        {
            if (message == null) return 0;
            if (string.Equals(message.Role, "SPOTTER", StringComparison.OrdinalIgnoreCase)) return 100;
            string cue = message.CueId ?? string.Empty;
            if (Starts(cue, "chief_flag_red", "chief_flag_black", "chief_flag_safety_car", "chief_penalty_", "chief_tyre_detached", "chief_tyre_flat", "chief_damage_severe")) return 90;
            if (Starts(cue, "chief_box_request", "chief_start_green", "chief_flag_", "chief_pit_exit_traffic", "chief_save_fuel", "chief_tyre_leak", "chief_tyre_critical_wear", "chief_damage")) return 70;
            if (message.IsRequestedAnswer) return 60;
            if (Starts(cue, "chief_gap_", "chief_overtake", "chief_position_", "chief_slower_class_", "chief_faster_class_", "chief_slow_car_", "chief_opponent_", "chief_pit_exit_")) return 40;
            if (VoiceQuietPolicy.IsOptional(cue)) return OptionalPriority;
            return 30;
        }

        /// <summary>
        /// A gap cue has priority 40 and gets 7 seconds. A priority-90 penalty gets 25 seconds. A
        /// null message has priority 0 and gets 5 seconds.
        /// </summary>
        public static int MaximumAgeSeconds(VoiceAudioMessage message)
        {
            int priority = Priority(message);
            if (priority >= 100) return 4;
            if (priority >= CriticalPriority) return 25;
            if (priority >= 70) return 15;
            if (message != null && message.IsRequestedAnswer) return 10;
            if (priority >= 40) return 7;
            return 5;
        }

        /// <summary>
        /// The four spotter names are matched exactly and case-sensitively, while the prefixes
        /// ignore case. A cue with no match returns an empty topic.
        /// </summary>
        public static string Topic(string cueId)
        {
            string cue = cueId ?? string.Empty;
            if (cue == "car_left" || cue == "car_right" || cue == "clear" || cue == "three_wide") return "spotter";
            if (cue.StartsWith("rejoin_", StringComparison.OrdinalIgnoreCase)) return "rejoin";
            if (Starts(cue, "chief_flag_")) return "flag";
            if (Starts(cue, "chief_gap_attack", "chief_gap_ahead")) return "gap_ahead";
            if (Starts(cue, "chief_gap_defend", "chief_gap_behind")) return "gap_behind";
            if (Starts(cue, "chief_position_")) return "position";
            if (Starts(cue, "chief_sector_")) return "sector";
            if (Starts(cue, "chief_lap_")) return "lap";
            if (Starts(cue, "chief_tyre_", "chief_tyres_")) return "tyres";
            if (Starts(cue, "chief_brake_", "chief_brakes_")) return "brakes";
            if (Starts(cue, "chief_damage")) return "damage";
            if (Starts(cue, "chief_penalty_")) return "penalty";
            if (Starts(cue, "chief_slow_car_", "chief_slower_class_")) return "traffic_ahead";
            if (Starts(cue, "chief_faster_class_")) return "traffic_behind";
            return string.Empty;
        }

        /// <summary>
        /// Both callers replace a null cue with an empty string before calling, so value is never
        /// null here.
        /// </summary>
        private static bool Starts(string value, params string[] prefixes)
        {
            foreach (string prefix in prefixes)
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
