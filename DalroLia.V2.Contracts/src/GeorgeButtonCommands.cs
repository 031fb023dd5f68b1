/*
 * Lists the twelve panel card identifiers. An identifier is mapped to its question name by
 * dropping the seven-character "GEORGE_" prefix, so "GEORGE_PIT_PLAN" becomes "PIT_PLAN".
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    /// <summary>George Panel card identifiers and the question names derived from them.</summary>
    public static class GeorgeButtonCommands
    {
        public static IList<string> All { get { return new List<string>
        { "GEORGE_FUEL_STATUS", "GEORGE_STAY_OUT", "GEORGE_GAP_AHEAD", "GEORGE_GAP_BEHIND", "GEORGE_TYRES", "GEORGE_PIT_PLAN",
          "GEORGE_PACE", "GEORGE_QUIET", "GEORGE_CANCEL", "GEORGE_JOKE", "GEORGE_OPEN_MIC", "GEORGE_NICE_PASS" }.AsReadOnly(); } }
        /// <summary>
        /// The match is exact and case-sensitive. Unlisted or null actions return null.
        /// </summary>
        public static string Question(string action) { return All.Contains(action) ? action.Substring(7) : null; }
    }
}
