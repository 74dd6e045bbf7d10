using DalraDex.Mcp.WorkingAgent;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// Deliberated auto-approval, folder tier.
/// A request the agent's own effective <c>trust</c> already authorizes — read through
/// <see cref="WorkingAgentSettingsLoader"/>, the governing folder's settings, HOME
/// out of the chain — slides through without a chat prompt. A request the settings do
/// not permit falls through to the ordinary prompt.
/// </summary>
public static class ChatFolderTier
{
      /// <summary>The categories this path verifies: write-shaped only. Other categories,
      /// including command execution, do not ride.</summary>
      private static readonly HashSet<string> Eligible = new(
      [
            "create",
            "modify",
            "delete",
      ], StringComparer.OrdinalIgnoreCase);

      /// <summary>
      /// Approves the held request when the agent's own effective <c>trust</c> already
      /// authorizes it (see <see cref="CoversAsync"/>); <c>false</c> leaves it pending for
      /// the chat prompt. The settings file IO takes <paramref name="ct"/> too, so a turn ended
      /// while this walk is in flight cannot leave a stale approval in the channel behind the
      /// next turn's request.
      /// </summary>
      public static async Task<bool> TryApproveAsync(
            WorkingAgentSettingsLoader settings, AgentProcessManager sessions,
            string sessionId, HitlRequestEvent request, Microsoft.Extensions.Logging.ILogger log,
            CancellationToken ct)
      {
            // When not covered, nothing is sent and the request stays pending for the ordinary
            // chat prompt.
            if (!await CoversAsync(settings, request.Action, request.Target, log, ct).ConfigureAwait(false))
                  return false;

            // Approval is sent only after every operand has passed; a cancelled token stops the
            // send as well as the settings read.
            await sessions.SendHitlResponseAsync(sessionId, approved: true, reason: null,
                  requestId: request.Id, ct: ct).ConfigureAwait(false);
            return true;
      }

      /// <summary>
      /// The covering predicate, shared with the HITL request handler:
      /// <c>true</c> when the governing folder's effective <c>trust</c> permits the category
      /// for every target. Every target must be absolute (otherwise the check short-circuits
      /// to the pending prompt); a move checks both its source and its target. The governing
      /// folder is found by walking up from the target's containing folder, never past the
      /// user's home folder.
      /// </summary>
      public static async Task<bool> CoversAsync(
            WorkingAgentSettingsLoader settings, string? action, string target,
            Microsoft.Extensions.Logging.ILogger log, CancellationToken ct,
            string? walkBoundary = null, string? home = null)
      {
            // Only the classifier's create, modify and delete categories ride this tier; anything
            // else returns false at once.
            var category = DalraDex.Mcp.WorkingAgent.ActionClassifier.ClassifyToString(action);
            if (!Eligible.Contains(category)) return false;

            // A move covers both its source and its target.
            var operands = string.Equals(action, "move", StringComparison.OrdinalIgnoreCase)
                  ? target.Split(" -> ", 2, StringSplitOptions.TrimEntries)
                  : [target];
            if (operands.Length == 0) return false;

            // Every operand must pass: for "C:\a.txt -> C:\b.txt", a failure on either side
            // rejects the whole move.
            foreach (var operand in operands)
            {
                  // A relative or unparseable target is never this tier's claim to cover.
                  if (!Path.IsPathFullyQualified(operand)) return false;
                  string fullPath;
                  try
                  {
                        // Normalizes "." and ".." segments, so "C:\a\..\b.txt" is judged as
                        // "C:\b.txt" and governed from "C:\".
                        fullPath = Path.GetFullPath(operand);
                  }
                  catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                  {
                        // A malformed path goes to the prompt rather than throwing out of the
                        // predicate.
                        return false;
                  }

                  // Deleting a folder that holds a .filer folder is never covered here.
                  if (category == "delete"
                        && Directory.Exists(Path.Combine(fullPath, ".filer")))
                  {
                        return false;
                  }

                  // The walk starts at the target's parent, so a folder target is governed by the
                  // folder containing it, not by itself.
                  var folder = GoverningFolder(Path.GetDirectoryName(fullPath), home);
                  if (folder is null) return false;
                  WorkingAgent.AgentTree.ResolvedAgentSettings resolved;
                  try
                  {
                        // Cancellation is not caught below; it propagates to the caller instead of
                        // turning into a prompt.
                        resolved = await settings.LoadResolvedAsync(folder, true, walkBoundary: walkBoundary, ct: ct).ConfigureAwait(false);
                  }
                  catch (Exception ex) when (ex is not OperationCanceledException)
                  {
                        // A folder that will not read is one the tier does not verify: the person
                        // is asked, through the ordinary prompt path, never through an
                        // exception escaping the predicate's every caller.
                        log.LogWarning(ex,
                              "Chat approval: the settings of {Folder} could not be read — the person is asked",
                              folder);
                        return false;
                  }
                  var (permitted, unaccepted) = ActionClassifier.IsPermitted(category, resolved.Settings.Trust);
                  // The category must be both permitted and accepted; permitted but unaccepted
                  // trust still goes to the prompt.
                  if (!permitted || unaccepted) return false;
            }

            // Reached only when every operand found a governing folder whose trust permits the
            // category.
            return true;
      }

      /// <summary>
      /// Approves the held command request when its tree's authored allow-list governs the exact
      /// command. <c>false</c> leaves it for the chat prompt.
      /// </summary>
      public static async Task<bool> TryApproveCommandAsync(
            CommandAllowList allow, string? workingPath,
            AgentProcessManager sessions, string sessionId, HitlRequestEvent request,
            Microsoft.Extensions.Logging.ILogger log, CancellationToken ct,
            string? home = null)
      {
            if (!await CommandCoveredAsync(allow, workingPath, request.Action, request.Target,
                  request.Description, log, ct, home).ConfigureAwait(false))
                  return false;

            await sessions.SendHitlResponseAsync(sessionId, approved: true, reason: null,
                  requestId: request.Id, ct: ct).ConfigureAwait(false);
            return true;
      }

      /// <summary>
      /// The command covering predicate, shared with the HITL request handler: the request must
      /// be a governed command, the agent's own working path must have a governing folder,
      /// and that folder's allow list must cover the exact command. Covered approval starts no
      /// process and writes no trust; it only unblocks the already-blocked command tool.
      /// </summary>
      public static async Task<bool> CommandCoveredAsync(
            CommandAllowList allow, string? workingPath,
            string? action, string target, string? description,
            Microsoft.Extensions.Logging.ILogger log, CancellationToken ct,
            string? home = null)
      {
            // Without a working path there is no tree to govern the command, so it always goes to
            // the prompt.
            if (!ChatGrants.IsCommand(action, description) || string.IsNullOrEmpty(workingPath))
                  return false;

            // Governance starts from the working path: its nearest governing
            // folder names the tree.
            var folder = GoverningFolder(workingPath, home);
            if (folder is null) return false;

            // A command whose shape cannot be parsed is never auto-approved.
            var parsed = DalraDex.Security.CommandShapes.Of(target);
            if (parsed is null) return false;

            try
            {
                  var folderSettings = await DotFilerManager.ReadSettingsAsync(folder, ct).ConfigureAwait(false);
                  var allowed = folderSettings.Trust.AllowedCommands;

                  // Two checks must both hold: the parsed shape is in the honoured list (ordinal,
                  // so case must match), and that shape covers the literal target relative to the
                  // governing folder.
                  return allow.Honoured(folder, allowed).Contains(parsed.Shape, StringComparer.Ordinal)
                        && DalraDex.Security.CommandShapes.Covers(parsed.Shape, target, folder);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                  log.LogWarning(ex,
                        "Chat approval: the command list of {Folder} could not be read — the person is asked",
                        folder);
                  return false;
            }
      }

      /// <summary>
      /// The settings authority's own walk rule: the nearest ancestor carrying a
      /// <c>.filer/settings.json</c> file governs, the folder itself when it has one — and the
      /// user's home folder never does. Both approval predicates consult this helper, so they
      /// cannot disagree about which folder governs.
      /// </summary>
      private static string? GoverningFolder(string? start, string? home)
      {
            // Trailing separators are trimmed on both sides, so "C:\Users\x\" and "C:\Users\x"
            // compare equal.
            var homeFull = Path.TrimEndingDirectorySeparator(
                  home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // The loop climbs one parent at a time and stops at the first folder that decides the
            // answer.
            for (var current = start; !string.IsNullOrEmpty(current); current = Directory.GetParent(current)?.FullName)
            {
                  // The walk never examines the drive root: an ancestor walk that reaches it
                  // reads as "no governing declaration".
                  if (Directory.GetParent(current) is null) return null;

                  // The home comparison is case-insensitive and stops the walk at home, so neither
                  // home nor any of its ancestors can govern.
                  if (string.Equals(Path.TrimEndingDirectorySeparator(current), homeFull, StringComparison.OrdinalIgnoreCase))
                        return null;

                  // A folder with its own ".filer\settings.json" governs itself; an empty ".filer"
                  // folder does not count.
                  if (File.Exists(Path.Combine(current, ".filer", "settings.json")))
                        return current;
            }
            return null;
      }
}
