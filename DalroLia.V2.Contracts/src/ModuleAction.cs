/*
 * Describes an action a module offers, with id, title, description, button label and online and
 * test flags, and the result of running one. ModuleActionResult's Succeeded and Failed build a
 * result with Success set to true or false and the given message.
 */
namespace DalroLia.V2.Contracts;

public sealed class ModuleAction
{
    public string ActionId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public string ButtonLabel { get; set; }

    /// <summary>
    /// True wanneer de module netwerktoegang gebruikt.
    /// </summary>
    public bool RequiresOnline { get; set; }

    public bool IsTestAction { get; set; }
}

public sealed class ModuleActionResult
{
    public bool Success { get; set; }

    public string Message { get; set; }

    public static ModuleActionResult Succeeded(string message)
    {
        return new ModuleActionResult { Success = true, Message = message };
    }

    public static ModuleActionResult Failed(string message)
    {
        return new ModuleActionResult { Success = false, Message = message };
    }
}
