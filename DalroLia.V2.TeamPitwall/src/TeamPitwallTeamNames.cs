/*
 * Turns ids of the form "Team-Enduro" plus a number from 1 to 10 into "Team N", returns any other
 * id unchanged and turns null into an empty string.
 */
using System;
using System.Globalization;

namespace DalroLia.V2.TeamPitwall
{
    public static class TeamPitwallTeamNames
    {
        private const string InternalPrefix = "Team-Enduro";

        public static string DisplayName(string teamId)
        {
            if (string.IsNullOrEmpty(teamId)
                || !teamId.StartsWith(InternalPrefix, StringComparison.Ordinal))
                return teamId ?? string.Empty;
            int number;
            string suffix = teamId.Substring(InternalPrefix.Length);
            // Digits only, range 1 to 10, and the number must print back to the same id. So
            // "Team-Enduro3" gives "Team 3", while "Team-Enduro03" and "Team-Enduro11" come back
            // unchanged.
            if (!int.TryParse(
                    suffix,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out number) || number < 1 || number > 10
                || !string.Equals(
                    teamId,
                    InternalPrefix
                    + number.ToString(CultureInfo.InvariantCulture),
                    StringComparison.Ordinal))
                return teamId;
            return "Team "
                + number.ToString(CultureInfo.InvariantCulture);
        }
    }
}
