using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DesktopHost.Files;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Rag;
using DalraDex.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// The record of confirmed <c>commandAllowList</c> declarations, per working folder. A
/// declaration is a claim — anything that can write next to the folder can plant one — so a
/// folder's list is honoured only once THIS host has confirmed it.
/// </summary>
/// <remarks>
/// Software Architecture: This is a PATTERN — it carries no Roslyn syntax.
/// Confirmations are keyed by folder path, with a hash of the confirmed list as the value.
/// Behaviors the API owes: an empty list removes the record, an unreadable record reads as no
/// confirmation, and a declared list is normalised before it is matched or confirmed.
/// </remarks>
public sealed class CommandAllowList
{
    private readonly string _path;
    private readonly ILogger _log;

    /// <summary>
    /// The default record lives in the host's own files under the name
    /// command-allow-confirmed.json.
    /// </summary>
    public CommandAllowList(ILogger<CommandAllowList> logger = null) : this(FilerPaths.In("command-allow-confirmed.json"), logger) { }

    // The record is read and rewritten as a whole; concurrent confirmations of different
    // folders would otherwise overwrite each other's write.
    private readonly object _gate = new();

    public CommandAllowList(string path, ILogger<CommandAllowList> logger = null)
    {
        _path = path;
        _log = logger ?? NullLogger<CommandAllowList>.Instance;
    }

    /// <summary>
    /// A declared list reduced to its deterministic shape keys.
    /// </summary>
    /// <remarks>
    /// Middle Layer: only listable lines survive; each becomes its command shape, de-duplicated
    /// and ordinal-sorted.
    /// </remarks>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> declared) =>
    [
        .. (declared ?? [])
            .Where(IsListable)
            .Select(s => CommandShapes.Of(s).Shape)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal),
    ];

    /// <summary>
    /// A declared line this record may confirm or list — it parses as a command with no
    /// operands and is already its own shape.
    /// </summary>
    public static bool IsListable(string shape) =>
        shape is not null && CommandShapes.Of(shape) is { Operands.Count: 0 } cmd
        && string.Equals(cmd.Shape, shape.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Confirm a folder's declared list once the operator has confirmed it. An empty
    /// list removes the record.
    /// </summary>
    public void Confirm(string folder, IEnumerable<string> shapes)
    {
        // Normalised before the write: the record is exactly what this folder has been
        // granted.
        var granted = Normalize(shapes);

        lock (_gate)
        {
            var record = Read();

            // Removing the record, rather than storing an empty hash, means a later non-empty
            // declaration starts unconfirmed.
            if (granted.Count == 0)
            {
                record.Remove(Key(folder));
            }
            else
            {
                // The value is a hash of the sorted, de-duplicated shapes. Adding or dropping any
                // shape changes the hash, so the earlier confirmation no longer matches.
                record[Key(folder)] = Hash(granted);
            }

            // Read and write happen together under the gate. The lock belongs to this instance
            // only, so another instance on the same file is not held off.
            Write(record);
        }
    }

    /// <summary>
    /// The declared shapes this host honours for a folder — those it has confirmed, else none.
    /// </summary>
    public IReadOnlyList<string> Honoured(string folder, IEnumerable<string> declared)
    {
        // Normalising first means two declarations that differ only in order or duplicates hash
        // the same way.
        var list = Normalize(declared);

        if (list.Count == 0)
        {
            return [];
        }

        lock (_gate)
        {
            return Read().TryGetValue(Key(folder), out var hash) && string.Equals(hash, Hash(list), StringComparison.Ordinal)
                ? list
                : [];
        }
    }

    /// <summary>
    /// Whether a folder declares shapes that this host has not confirmed.
    /// </summary>
    public bool NeedsConfirmation(string folder, IEnumerable<string> declared) =>
        Normalize(declared).Count > 0 && Honoured(folder, declared).Count == 0;

    /// <summary>
    /// The full path with the trailing separator trimmed, so "C:\w\" and "C:\w" share one record.
    /// Read's dictionary also ignores case.
    /// </summary>
    private static string Key(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    private static string Hash(IReadOnlyList<string> list) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', list))));

    private Dictionary<string, string> Read()
    {
        try
        {
            // A shared read; a missing or blank file is no record.
            var text = AtomicFile.ReadAllTextSharedIfExists(_path);
            // The deserialised map is copied into a case-insensitive one so that lookups agree
            // with Key.
            return string.IsNullOrWhiteSpace(text)
                ? new(StringComparer.OrdinalIgnoreCase)
                : new(JsonSerializer.Deserialize<Dictionary<string, string>>(text) ?? [], StringComparer.OrdinalIgnoreCase);
        }
        // "No confirmation" is the safe reading — an unreadable record honours no
        // folder's declared commands, with the cause in the log.
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "The record of confirmed command lists could not be read — no list is honoured");
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Write(Dictionary<string, string> record) =>
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(record, _indented));

    private static readonly JsonSerializerOptions _indented = new() { WriteIndented = true };
}
