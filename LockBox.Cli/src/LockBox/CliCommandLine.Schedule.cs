namespace LockBox;

public static partial class CliCommandLine
{
    /// <summary>
    /// Rejects an option that belongs to another schedule action than the one being parsed.
    /// </summary>
    private static void RequireScheduleActionOption(CliScheduleAction action, string optionName, CliScheduleAction requiredAction)
    {
        if (action != requiredAction)
        {
            throw new CliParseException($"{optionName} is only supported by schedule {(requiredAction == CliScheduleAction.Add ? "add" : "run")}.");
        }
    }
}
