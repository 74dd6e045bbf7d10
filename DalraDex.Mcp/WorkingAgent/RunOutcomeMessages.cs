using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Words the Agent Logs panel shows when a run did not go through.
///
/// These reach a person rather than a log reader, so each one says what happened and
/// where to look or what to try next.
/// </summary>
public static class RunOutcomeMessages
{
    /// <summary>
    /// How <see cref="Unfulfilled"/> says the remedy, once per reason that ends in it.
    /// </summary>
    internal const string LargerModelHint =
        "A larger model (Settings > AI) handles this kind of task more reliably.";

    /// <summary>
    /// The model wrote a tool call as plain text instead of making it, and a retry did the same.
    /// </summary>
    public const string LeakedToolCallFailure =
        "The model wrote its next step as text instead of doing it, and a retry did the same. "
        + LargerModelHint;

    /// <summary>
    /// Unknown reasons in Unfulfilled fall back to this same wording.
    /// </summary>
    public const string GaveUp = "The model gave up on the task. Try again, or pick a larger model in Settings > AI.";

    private const string LargerModelHintLower = "pick a larger model in Settings > AI.";
    private const string FasterModelHintLower = "pick a faster model in Settings > AI.";

    /// <summary>
    /// Each reason code maps to its own sentence. A code not listed here, including a misspelt one,
    /// gets the GaveUp wording.
    /// </summary>
    public static string Unfulfilled(string reason) => reason switch
    {
        "write_retry_exhausted" =>
            "The model described the change but did not make it, even after retries. " + LargerModelHint,
        "unanswered_retry_exhausted" =>
            "The model gave no answer, even after retries. " + LargerModelHint,
        "trigger_stalled_retry_exhausted" =>
            "The model started the task but stopped without finishing or reporting, even after retries. " + LargerModelHint,
        "thinking_only" =>
            "The model spent the whole turn thinking and gave no answer. " + LargerModelHint,
        // The opposite failure to `thinking_only`: the steps ran but no closing message came.
        // Unconfirmed is not failure, so the wording points at what changed rather than at a retry.
        "tool_only" =>
            "The model took its steps but ended without a reply, so the result could not be confirmed. "
            + "Check the folder to see what changed.",
        "plugin_tools_unavailable" =>
            "A plugin this folder relies on was not available, so the task was not started. "
            + "Check that the plugin is turned on in Connect, then try again.",
        "input_blocked" =>
            "Filer's input safety check blocked this request before it reached the model. "
            + "Check the folder's instructions for wording that asks to get around a safety rule.",
        "local_model_unavailable" =>
            "The local AI model isn't ready, so the task was not started. Open Settings > Local Models to download or pick one.",
        "context_overflow" =>
            "What the task had to read was too long for the model in one go, so it stopped. "
            + "Split long documents into smaller parts, or choose a model with a larger context in Settings > AI.",
        "step_limit_reached" =>
            "The task needed more steps than one run can take, so it stopped part-way. "
            + "What was done so far is in the folder. Try again to continue, or split the instructions into smaller steps.",
        "rule_output_missing" =>
            "The model answered but did not write the file this folder's instructions ask for. "
            + LargerModelHint,
        "plugin_not_installed" =>
            "A plugin this folder's instructions use is not installed, so the task was not started. "
            + "Install it in Connect, then try again.",
        "reply_not_sent" =>
            "The folder's instructions ask for a reply to incoming messages, but the model answered here "
            + "instead of replying where the message came from. A larger model (Settings > AI) handles this "
            + "kind of task more reliably.",
        "outward_not_delivered" =>
            "The message this task was meant to send did not go out: the sending step failed. "
            + "Check the plugin's settings in Connect (for example a chat or channel it sends to), then try again.",
        "tool_loop_stopped" =>
            "The model kept repeating the same step without getting anywhere, so the run was stopped. "
            + "What was done so far is in the folder. "
            + "Try rewording the instructions, or pick a larger model in Settings > AI.",
        _ => "The model gave up on the task. Try again, or pick a larger model in Settings > AI.",
    };

    /// <summary>
    /// For a reply that could not be delivered back where the message came from. The cause is
    /// trimmed of trailing periods and cut to 200 characters before it is joined in.
    /// </summary>
    public static string ReplyNotDelivered(string reason)
    {
        // Trailing periods are removed so that the ". " joined on below never gives a doubled full
        // stop. Trimming happens before the cut, so the cut can land mid-word.
        var cause = reason.Trim().TrimEnd('.');
        // The cause ends up at most 201 characters: 200 kept plus the ellipsis.
        if (cause.Length > 200) cause = cause[..200] + "…";
        // A null reason throws at Trim, so callers must pass a string.
        return "The reply to this message did not go out: " + cause + ". "
            + "Check the plugin's settings in Connect, then try again.";
    }

    /// <summary>
    /// With more than one plugin the wording turns plural. For example, ["a", "b"] gives "the a, b
    /// plugins, which are not installed".
    /// </summary>
    public static string PluginNotInstalled(IReadOnlyList<string> plugins) =>
        $"This folder's instructions use the {string.Join(", ", plugins)} plugin{(plugins.Count > 1 ? "s" : "")}, "
        + $"which {(plugins.Count > 1 ? "are" : "is")} not installed, so the task was not started. "
        + "Install it in Connect, then try again.";

    /// <summary>
    /// The "0" format rounds to whole minutes with no decimals, so 90 seconds reads as "2 minutes".
    /// The lower-case hint follows the semicolon mid-sentence.
    /// </summary>
    public static string IdleTimeout(TimeSpan idle) =>
        $"Stopped after {idle.TotalMinutes:0} minutes with no progress. "
        + $"Try again; if it keeps stopping, {FasterModelHintLower}";

    /// <summary>
    /// A single operation that ran longer than one step may take.
    ///
    /// Distinct from <see cref="IdleTimeout"/>: nothing went quiet, the step just needed
    /// more time than it is allowed.
    /// </summary>
    public static string ToolBudgetTimeout(TimeSpan budget) =>
        "Stopped: one step ran for more than "
        + Span(budget) + " without finishing. "
        + "Try again on fewer files or a narrower task.";

    /// <summary>
    /// A turn waited for the local model for longer than the ceiling.
    ///
    /// Distinct from <see cref="ToolBudgetTimeout"/> and <see cref="IdleTimeout"/>: nothing
    /// ran and nothing went quiet — the model was busy with another task.
    /// </summary>
    public static string LocalModelBusy(TimeSpan wait) =>
        "Stopped: the local model was busy with another task for "
        + Span(wait) + ", so this run could not take its next step. "
        + "Try again when the other task has finished, or pick a cloud model in Settings > AI.";

    /// <summary>
    /// The whole-run backstop, with no single operation to name.
    /// </summary>
    public static string CeilingTimeout(TimeSpan ceiling) =>
        "Stopped: the run took longer than " + Span(ceiling) + ". "
        + "Try again with a smaller task, or pick a faster model in Settings > AI.";

    /// <summary>
    /// TotalHours is truncated, so days are folded into hours, and only the minutes part is added
    /// after them. For example, 26 h 5 min gives "26 hours 5 minutes" and 2 h 0 min 40 s gives "2
    /// hours". Seconds are dropped once there is an hour.
    /// </summary>
    public static string Span(TimeSpan span)
    {
        // Only exactly 1 is singular, so 0 reads "0 minutes".
        static string Unit(int n, string one) => n == 1 ? $"1 {one}" : $"{n} {one}s";
        var hours = (int)span.TotalHours;
        var minutes = span.Minutes;
        // Under an hour the whole span is rounded, so 45 seconds gives "1 minute".
        return hours == 0
            ? Unit((int)Math.Round(span.TotalMinutes), "minute")
            : minutes == 0 ? Unit(hours, "hour") : $"{Unit(hours, "hour")} {Unit(minutes, "minute")}";
    }

    /// <summary>
    /// Saved against the record a refused delegation leaves behind, so the person who
    /// ordered the task sees why it did not run.
    ///
    /// Worded as the chain having been stopped, not as the folder being broken.
    /// </summary>
    public static string DelegationDepthRefused(int maxDepth)
        => "Not run: this change came from work that had already passed between folders "
         + $"{maxDepth} times, so the chain was stopped here. "
         + "The folder is still active. Check whether two folders' instructions keep "
         + "handing work back to each other.";

    /// <summary>
    /// Why a folder's settings file would not be used, and where to fix it.
    ///
    /// The message names the path, since that is all the reader has to act on.
    /// </summary>
    public static string SettingsUnreadable(string settingsPath, AgentTree.AgentSettingsUnreadableKind kind)
    {
        // Any kind other than Read or Parse gets the wrong-type sentence.
        var why = kind switch
        {
            AgentTree.AgentSettingsUnreadableKind.Read =>
                "The file could not be opened — another program may be holding it, or Filer has no permission to read it.",
            AgentTree.AgentSettingsUnreadableKind.Parse => "The file is not valid JSON.",
            _ => "A value in the file has the wrong type.",
        };

        // The newline keeps the outcome on its own line, and the path leads the second line
        // because it is what the reader must go and edit.
        return "This folder's settings could not be read, so nothing was run.\n"
             + $"{settingsPath} — {why} "
             + "Fix the file, or delete it to go back to the settings of the folder above.";
    }
}
