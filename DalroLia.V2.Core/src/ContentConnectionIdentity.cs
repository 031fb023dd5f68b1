/*
 * Builds a connection fingerprint string: a '1' or '0' connected flag, then each field trimmed and
 * written as "|length:text", with null treated as empty.
 */
using System;
using System.Text;

namespace DalroLia.V2.Core {
    public static class ContentConnectionIdentity {
        public static string Fingerprint(bool connected, string trackId, string layoutId, string vehicleId, string sessionType, string vehicleClass, string playerName) {
            var key = new StringBuilder(96);
            key.Append(connected ? '1' : '0');
            Append(key, trackId); Append(key, layoutId); Append(key, vehicleId); Append(key, sessionType); Append(key, vehicleClass); Append(key, playerName);
            return key.ToString();
        }
        /// <summary>
        /// The length prefix keeps values that contain '|' apart. For example, connected, "Spa", "
        /// GP " and four nulls give "1|3:Spa|2:GP|0:|0:|0:|0:".
        /// </summary>
        private static void Append(StringBuilder key, string value) { var text = (value ?? string.Empty).Trim(); key.Append('|').Append(text.Length).Append(':').Append(text); }
    }
}
