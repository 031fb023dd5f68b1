/*
 * Carries the setup status and an editable profile of named effects, each with a colour and left
 * and right pattern strings, as plain property bags with no checks.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public sealed class IFlagsSetupStatus
    {
        public bool SettingsFileFound { get; set; }

        public bool ProfileInstalled { get; set; }

        public bool ProfileActiveForLmu { get; set; }

        public string ActiveProfileName { get; set; }

        public string LayoutMode { get; set; }

        public string Detail { get; set; }
    }

    public sealed class IFlagsStudioProfile
    {
        public string LayoutMode { get; set; }

        /// <summary>
        /// The list is not initialised, so a profile built without setting it has a null list, not
        /// an empty one.
        /// </summary>
        public IList<IFlagsStudioEffect> Effects { get; set; }
    }

    public sealed class IFlagsStudioEffect
    {
        public string EffectId { get; set; }

        public string DisplayName { get; set; }

        public string ColorHex { get; set; }

        public string LeftPattern { get; set; }

        public string RightPattern { get; set; }
    }
}
