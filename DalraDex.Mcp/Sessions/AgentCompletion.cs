using System.Text.Json.Nodes;
using DalraDex.Mcp.Sessions;

namespace DalraDex.Mcp.Sessions;

public sealed record AgentCompletion(string Result, int DurationMs, string Outcome, string? Reason)
{
    /// <summary>
    /// A failed turn replies with its Reason when one is set, otherwise with Result; a null Result
    /// gives an empty string rather than null.
    /// </summary>
    public string ReplyText => (Outcome == "failed" ? Reason ?? Result : Result) ?? "";
}

public sealed record RelayDelivery(bool Delivered, string? FailureReason)
{
    public static readonly RelayDelivery Sent = new(true, null);
    public static RelayDelivery NotSent(string reason) => new(false, reason);

    /// Interprets the `haribote.emitReply` result the host returns in reply to the
    /// fire-and-forget `emit.agent.complete` hook. Returns `Delivered` exactly when
    /// THIS plugin recorded it as a `handled` entry (its platform adapter delivered
    /// the reply); a matching `failures` entry (or its absence) is not a delivery.
    public static RelayDelivery FromEmitReply(JsonNode? reply, string plugin)
    {
        // Failures are checked before handled, so a plugin listed in both counts as not sent.
        // Plugin names match case-insensitively.
        var failure = reply?["failures"]?.AsArray().FirstOrDefault(f =>
            string.Equals(f?["plugin"]?.GetValue<string>(), plugin, StringComparison.OrdinalIgnoreCase));
        if (failure is not null)
        {
            var message = failure["message"]?.GetValue<string>();
            // A missing or empty failure message falls back to a generic one naming the plugin.
            return NotSent(message is { Length: > 0 } ? message : $"{plugin} could not send the reply");
        }

        var handled = reply?["handled"]?.AsArray().Any(h =>
            string.Equals(h?.GetValue<string>(), plugin, StringComparison.OrdinalIgnoreCase)) ?? false;
        return handled ? Sent : NotSent($"{plugin} is not loaded, so nothing relayed the reply");
    }
}
