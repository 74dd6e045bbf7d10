/*
 * Answers three read-only queries about the host process: a fixed summary of machine and runtime
 * facts, the value of one environment variable, and a filtered, sorted list of all variables. Each
 * result is built as formatted text. Limits come from options captured when the object is created:
 * one caps the length of a single value, the other caps how many variables are listed. Exceptions
 * thrown inside each method's try block are logged at Warning level through source-generated
 * logger methods and returned as an "Error..." string instead of being rethrown.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using DalraDex.Agent.Options;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Provides tools for querying system environment information, OS details,
/// hardware info, and environment variables.
/// </summary>
public sealed partial class SystemInfoTools
{
    /// <summary>
    /// Options are captured once in the constructor; MaxValueLength and MaxListResults are then
    /// read from this snapshot on every call.
    /// </summary>
    private readonly FilerSystemInfoOptions _options;
    private readonly ILogger<SystemInfoTools> _logger;

    /// <summary>
    /// Creates a <see cref="SystemInfoTools"/> with the provided system info options.
    /// </summary>
    /// <param name="options">System info limits (list results, value length).</param>
    /// <param name="logger">Logger.</param>
    public SystemInfoTools(
        IOptions<FilerSystemInfoOptions> options,
        ILogger<SystemInfoTools> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Gets comprehensive system information including machine name, OS, architecture,
    /// and runtime details.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A formatted string containing system information.</returns>
    [Description("Get system information including machine name, user name, OS version, architecture, .NET runtime, and logical processor count. Useful for understanding the system environment when resolving paths or diagnosing issues.")]
    public Task<string> GetSystemInfo(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Every line is formatted with the invariant culture, so numbers and booleans print
            // the same way whatever the current culture is.
            StringBuilder sb = new();
            sb.AppendLine("## System Information");
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"Machine: {Environment.MachineName}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"User: {Environment.UserName}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"OS: {RuntimeInformation.OSDescription}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Architecture: {RuntimeInformation.OSArchitecture}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Runtime: {RuntimeInformation.FrameworkDescription}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Processors: {Environment.ProcessorCount}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"64-bit OS: {Environment.Is64BitOperatingSystem}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Current Directory: {Environment.CurrentDirectory}");

            // TrimEnd strips the newline left by the last AppendLine, so the text ends on the
            // directory line.
            return Task.FromResult(sb.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            LogGetSystemInfoFailed(ex);
            return Task.FromResult("Error getting system info: " + ex.Message);
        }
    }

    /// <summary>
    /// Gets the value of a specific environment variable.
    /// </summary>
    /// <param name="name">Environment variable name.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A formatted string with the variable value, or an error if not found.</returns>
    [Description("Get the value of a specific environment variable by name. Returns the variable's value or a message if it does not exist. Useful for resolving paths like %USERPROFILE%, %PATH%, %TEMP%, etc.")]
    public Task<string> GetEnvironmentVariable(
        [Description("Environment variable name (e.g. PATH, USERPROFILE, TEMP)")]
        string name,
        CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only names are rejected before the lookup, outside the try
        // block.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Task.FromResult("Error: Variable name cannot be empty.");
        }

        try
        {
            string? value = Environment.GetEnvironmentVariable(name);

            // A null result means the variable is not set, which is reported as a normal message
            // rather than an error.
            if (value is null)
            {
                return Task.FromResult($"Environment variable '{name}' is not set.");
            }

            // With MaxValueLength 100 and a 250-character value, the output is the first 100
            // characters, then "...", then "(truncated, total 250 chars)". The interpolation uses
            // the current culture, so N0 groups digits by that culture.
            if (value.Length > _options.MaxValueLength)
            {
                return Task.FromResult($"{name} = {value[.._options.MaxValueLength]}... (truncated, total {value.Length:N0} chars)");
            }

            return Task.FromResult($"{name} = {value}");
        }
        catch (Exception ex)
        {
            LogGetEnvVarFailed(ex, name);
            return Task.FromResult($"Error getting environment variable '{name}': {ex.Message}");
        }
    }

    /// <summary>
    /// Lists all environment variables, with optional filtering by name.
    /// </summary>
    /// <param name="filter">Optional name filter (case-insensitive substring match).</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A formatted table of environment variable names and values.</returns>
    [Description("List all environment variables with optional name filter. Returns a table of variable names and values (truncated if long). Use a filter to narrow results (e.g. 'JAVA' to find Java-related variables).")]
    public Task<string> ListEnvironmentVariables(
        [Description("Optional name filter (case-insensitive substring match). If empty, lists all variables.")]
        string? filter = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            IDictionary envVars = Environment.GetEnvironmentVariables();
            List<KeyValuePair<string, string>> entries = [];

            foreach (DictionaryEntry entry in envVars)
            {
                // Entries whose key or value is not a string are skipped; the patterns also bind
                // the typed key and value used below.
                if (entry.Key is not string key || entry.Value is not string value) continue;

                // A whitespace-only filter counts as no filter. Otherwise the match is an ordinal,
                // case-insensitive substring test, so "java" matches JAVA_HOME.
                if (string.IsNullOrWhiteSpace(filter)
                    || key.Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new(key, value));
                }
            }

            // The message depends on the filter, so an empty environment is not reported as a
            // failed match.
            if (entries.Count == 0)
            {
                return Task.FromResult(string.IsNullOrWhiteSpace(filter)
                    ? "No environment variables found."
                    : $"No environment variables matching '{filter}' found.");
            }

            // Sorting comes before Take, so the cap keeps the alphabetically first names, compared
            // case-insensitively.
            List<KeyValuePair<string, string>> sorted = [.. entries
                .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                .Take(_options.MaxListResults)];

            StringBuilder sb = new();
            // With 120 matches and MaxListResults 50, the header reads "(50 of 120 results)". When
            // the matches fit under the cap, only the count is shown.
            sb.AppendLine(CultureInfo.InvariantCulture, $"Environment Variables{(string.IsNullOrWhiteSpace(filter) ? "" : $" matching '{filter}'")} ({sorted.Count}{(entries.Count > _options.MaxListResults ? $" of {entries.Count}" : "")} results):");
            sb.AppendLine();

            foreach ((string key, string value) in sorted)
            {
                // This fixed 80-character cap is separate from MaxValueLength. A 200-character
                // value is shown as 80 characters followed by "...".
                string truncated = value.Length > 80 ? value[..80] + "..." : value;
                sb.AppendLine(CultureInfo.InvariantCulture, $"  {key} = {truncated}");
            }

            return Task.FromResult(sb.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            LogListEnvVarsFailed(ex);
            return Task.FromResult("Error listing environment variables: " + ex.Message);
        }
    }


    #region Logging

    /// <summary>
    /// The logging source generator implements these partial methods. The exception is attached to
    /// the log entry, and {Name} is filled from the name argument.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to get system info")]
    private partial void LogGetSystemInfoFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to get environment variable: {Name}")]
    private partial void LogGetEnvVarFailed(Exception ex, string name);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to list environment variables")]
    private partial void LogListEnvVarsFailed(Exception ex);

    #endregion
}
