/*
 * Keeps a loopback port in a small JSON file so it can be reused across runs. StartRememberedAsync
 * reads the port with Recall and retries starting the app on it. If that fails, it binds port 0
 * and records the port actually obtained with Remember. The returned RememberedStart carries the
 * remembered port that could not be reused.
 */
namespace TauriKit.Sidecar.Loopback;

using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

public static class LoopbackPort
{
  public const string PreviousPortField = "previousPort";

  /// <summary>
  /// Returns null instead of throwing when the file is missing, unreadable or not JSON, when the
  /// root is not an object, or when "port" is absent, not an integer, or outside 1 to 65535.
  /// </summary>
  public static int? Recall(string path)
  {
    ArgumentNullException.ThrowIfNull(path);
    try
    {
      using var document = JsonDocument.Parse(File.ReadAllBytes(path));
      if (document.RootElement.ValueKind == JsonValueKind.Object
          && document.RootElement.TryGetProperty("port", out var port)
          && port.TryGetInt32(out var value)
          && value is > 0 and <= 65535)
      {
        return value;
      }
    }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
    {
    }
    return null;
  }

  public static void Remember(string path, int port)
  {
    ArgumentNullException.ThrowIfNull(path);
    ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
    ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
    var directory = Path.GetDirectoryName(Path.GetFullPath(path));
    if (directory is not null) Directory.CreateDirectory(directory);
    // The content is written to a sibling .tmp file and then moved over the target in one step,
    // rather than being written into the target in place.
    var temporary = path + ".tmp";
    File.WriteAllText(temporary, "{ \"port\": " + port.ToString(CultureInfo.InvariantCulture) + " }\n", new UTF8Encoding(false));
    File.Move(temporary, path, overwrite: true);
  }

  public static async Task<RememberedStart> StartRememberedAsync(
    string portFile,
    Func<int, WebApplication> build,
    int attempts = 5,
    TimeSpan? retryDelay = null,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(portFile);
    ArgumentNullException.ThrowIfNull(build);
    ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
    var delay = retryDelay ?? TimeSpan.FromMilliseconds(500);
    var remembered = Recall(portFile);
    if (remembered is { } port)
    {
      // With the defaults of 5 attempts and 500 ms, a busy remembered port costs four waits, about
      // 2 seconds, before the fallback. Only IOException leads to a retry; any other failure
      // propagates.
      for (var attempt = 0; attempt < attempts; attempt++)
      {
        if (attempt > 0) await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        var app = build(port);
        try
        {
          await app.StartAsync(cancellationToken).ConfigureAwait(false);
          return new RememberedStart(app, null);
        }
        catch (IOException)
        {
          await app.DisposeAsync().ConfigureAwait(false);
        }
      }
    }
    // Reached when no port was remembered or every attempt failed. The newly bound port is saved,
    // and PreviousPort is the remembered one, or null if there was none. A successful reuse leaves
    // the file untouched and PreviousPort null.
    var fresh = build(0);
    await fresh.StartAsync(cancellationToken).ConfigureAwait(false);
    Remember(portFile, LoopbackHost.Port(fresh));
    return new RememberedStart(fresh, remembered);
  }
}
