/*
 * Holds a fixed list of twelve GEORGE_-prefixed action ids, rebuilt as a read-only list on every
 * access. Question strips the seven-character prefix from a listed id, so GEORGE_FUEL_STATUS gives
 * FUEL_STATUS, and it returns null for null or unlisted ids.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    /// <summary>Stable names of George's local button questions.</summary>
    public static class GeorgeButtonCommands
    {
        public static IList<string> All
        {
            get
            {
                return new List<string>
                {
                    "GEORGE_FUEL_STATUS", "GEORGE_STAY_OUT", "GEORGE_GAP_AHEAD", "GEORGE_GAP_BEHIND",
                    "GEORGE_TYRES", "GEORGE_PIT_PLAN", "GEORGE_PACE", "GEORGE_QUIET",
                    "GEORGE_CANCEL", "GEORGE_JOKE", "GEORGE_OPEN_MIC", "GEORGE_NICE_PASS"
                }.AsReadOnly();
            }
        }

        public static string Question(string action)
        {
            return All.Contains(action) ? action.Substring(7) : null;
        }
    }
}
