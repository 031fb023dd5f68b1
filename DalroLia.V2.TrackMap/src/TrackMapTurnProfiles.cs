/*
 * Turns a free-form track name into an expected corner count. The name is reduced to unaccented
 * uppercase letters and digits, and each alias is then searched for as a substring. Profiles and
 * aliases are checked in array order, so the first alias found anywhere in the name decides the
 * count. When nothing matches, the result is 0, which is the value for which Detect falls back to
 * generic peak picking.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DalroLia.V2.TrackMap
{
    /// <summary>Expected official corner counts used as a geometry prior.</summary>
    public static class TrackMapTurnProfiles
    {
        /// <summary>
        /// Count and aliases are set only by the constructor.
        /// </summary>
        private sealed class Profile
        {
            public Profile(int count, params string[] aliases)
            {
                Count = count;
                Aliases = aliases;
            }
            public int Count { get; private set; }
            public string[] Aliases { get; private set; }
        }

        /// <summary>
        /// Because matching is by substring, a short alias such as "SPA" or "COTA" matches any name
        /// that contains it. Entries listed earlier take precedence.
        /// </summary>
        private static readonly Profile[] Profiles = new Profile[]
        {
            new Profile(15, "BAHRAIN", "SAKHIR"),
            new Profile(14, "BARCELONA", "CATALUNYA"),
            new Profile(38, "CIRCUITDELASARTHE", "LEMANS"),
            new Profile(13, "PAULRICARD", "LECASTELLET"),
            new Profile(20, "COTA", "CIRCUITOFTHEAMERICAS", "AUSTIN"),
            new Profile(13, "DAYTONA"),
            new Profile(16, "FUJI"),
            new Profile(19, "IMOLA", "ENZOEDINOFERRARI"),
            new Profile(15, "INTERLAGOS", "JOSECARLOSPACE", "SAOPAULO"),
            new Profile(16, "LUSAIL", "LOSAIL", "QATAR"),
            new Profile(11, "MONZA"),
            new Profile(16, "PORTIMAO", "ALGARVE"),
            new Profile(17, "SEBRING"),
            new Profile(18, "SILVERSTONE"),
            new Profile(20, "SPAFRANCORCHAMPS", "FRANCORCHAMPS", "SPA"),
            new Profile(11, "LAGUNASECA", "WEATHERTECH", "MONTEREY"),
        };

        public static int ExpectedTurnCount(string trackKey)
        {
            string normalized = Normalize(trackKey);
            // Null, blank, or punctuation-only names return 0.
            if (normalized.Length == 0) return 0;
            foreach (Profile profile in Profiles)
                foreach (string alias in profile.Aliases)
                    if (normalized.IndexOf(alias, StringComparison.Ordinal) >= 0) return profile.Count;
            return 0;
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // FormD splits an accented letter into its base letter plus a combining mark; the
            // filter then drops marks, spaces and symbols, so "São Paulo" becomes "SAOPAULO".
            string decomposed = value.ToUpperInvariant().Normalize(NormalizationForm.FormD);
            return new string(decomposed.Where(character =>
                CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character)).ToArray());
        }
    }
}
