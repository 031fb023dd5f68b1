/*
 * Data types a module uses to offer choice settings, numeric settings and actions, and to report
 * the outcome of an action.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleChoiceSetting
    {
        public string SettingId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Value holds the chosen option's value; each option pairs a stored value with the text
        /// shown for it.
        /// </summary>
        public IList<ModuleChoiceOption> Options { get; set; }
    }

    public sealed class ModuleChoiceOption
    {
        public string Value { get; set; }
        public string DisplayName { get; set; }
    }

    public sealed class ModuleSetting
    {
        public string SettingId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Minimum, Maximum and Step describe the range and increment for Value; these types do not
        /// check Value against them.
        /// </summary>
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Step { get; set; }
        public double Value { get; set; }
        public string Suffix { get; set; }
    }

    public sealed class ModuleAction
    {
        public string ActionId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ButtonLabel { get; set; }
        public bool RequiresOnline { get; set; }
        public bool IsTestAction { get; set; }
    }

    public sealed class ModuleActionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The factory chosen sets Success, so callers only supply the message.
        /// </summary>
        public static ModuleActionResult Succeeded(string message)
        {
            return new ModuleActionResult { Success = true, Message = message };
        }

        public static ModuleActionResult Failed(string message)
        {
            return new ModuleActionResult { Success = false, Message = message };
        }
    }
}
