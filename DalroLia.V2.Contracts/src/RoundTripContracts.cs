/*
 * Setting descriptors for text and secret entries, each with an id, title, description and a
 * maximum length that the types themselves never enforce.
 */
namespace DalroLia.V2.Contracts
{
    public sealed class ModuleTextSetting
    {
        public string SettingId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Value { get; set; }

        public int MaximumLength { get; set; }
    }

    public sealed class ModuleSecretSetting
    {
        public string SettingId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The secret variant records only whether a value exists, never the value text, alongside
        /// labels for its save and clear buttons.
        /// </summary>
        public bool HasValue { get; set; }

        public int MaximumLength { get; set; }

        public string SaveButtonLabel { get; set; }

        public string ClearButtonLabel { get; set; }
    }
}
