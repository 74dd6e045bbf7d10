using System.Linq;
namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Maps an action name to its <see cref="ActionCategory"/> by exact match only — never a
/// substring or fuzzy match, because a category decides whether an agent can act without asking.
/// <c>"uploadFinance"</c> must not classify as External merely for containing "Upload".
///
/// <para><see cref="IsPermitted"/> splits the old single classification decision into two
/// independent questions, which the caller used to conflate: may the agent act (the
/// allowlist), and must a human approve (the confirmation list).</para>
/// </summary>
public static class ActionClassifier
{
    private static readonly string[] AllCategoryNames =
        Enum.GetNames<ActionCategory>().Select(n => n.ToLowerInvariant()).ToArray();

    /// <summary>
    /// Classifies an action name; null when the name is not recognised.
    /// </summary>
    public static ActionCategory? Classify(string action)
    {
        // Trims after lower-casing, so " Read " classifies as Read; a null action throws here
        // rather than returning null.
        var a = action.ToLowerInvariant().Trim();

        switch (a)
        {
            case "read": case "list": case "stat": case "find":
            case "search": case "browse": case "get":
            case "query":
                return ActionCategory.Read;

            case "notify": case "log": case "alert":
                return ActionCategory.Notify;

            case "create": case "new": case "mkdir":
                return ActionCategory.Create;

            case "edit": case "move": case "copy":
            case "update": case "modify": case "rename":
            case "append": case "write":
                return ActionCategory.Modify;

            case "delete": case "remove": case "rmdir": case "unlink":
                return ActionCategory.Delete;

            case "run": case "cmd": case "shell": case "spawn":
            case "execute":
                return ActionCategory.Execute;

            case "http": case "api": case "fetch": case "download": case "upload":
            case "webhook": case "external":
                return ActionCategory.External;

            default:
                return null;
        }
    }

    /// <summary>
    /// The lower-case name of an action's <see cref="ActionCategory"/> — the term the
    /// trust lists use in their config — or the normalized input for an unrecognised action.
    /// </summary>
    public static string ClassifyToString(string action)
    {
        var category = Classify(action);
        // An unrecognised action falls back to its own normalized text, so a trust list can name a
        // raw action: "  Upload " gives "external", "uploadFinance" gives "uploadfinance".
        return category is null ? action.ToLowerInvariant().Trim() : category.Value.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Whether <paramref name="action"/> may be taken at all, and whether the trust level
    /// demands human confirmation first. Permission and confirmation are deliberately
    /// independent: <c>Permitted=true, NeedsConfirmation=true</c> means "the agent may act,
    /// but not without asking".
    /// <c>Permitted=false</c> means the action is not in the trust lists at all:
    /// trust lists are the hard ceiling.
    /// </summary>
    public static (bool Permitted, bool NeedsConfirmation) IsPermitted(string action, TrustSettings trust)
    {
        var categoryStr = ClassifyToString(action);

        // AutoActions is checked first, so a term listed in both lists runs without confirmation.
        if (trust.AutoActions.Exists(a => string.Equals(a, categoryStr, StringComparison.OrdinalIgnoreCase)))
            return (true, false);

        if (trust.ConfirmActions.Exists(a => string.Equals(a, categoryStr, StringComparison.OrdinalIgnoreCase)))
            return (true, true);

        // Anything in neither list is refused, whether it was recognised or not.
        return (false, false);
    }
}
