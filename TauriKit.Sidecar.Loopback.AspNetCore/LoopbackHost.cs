namespace TauriKit.Sidecar.Loopback;

using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

public static class LoopbackHost
{
  /// <summary>The port the started application listens on.</summary>
  public static int Port(WebApplication app)
  {
    ArgumentNullException.ThrowIfNull(app);
    // The server's address feature lists the addresses it actually bound. app.Urls is used only
    // when the feature is absent.
    var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses ?? app.Urls;
    foreach (var address in addresses)
    {
      // The first absolute address with a positive port wins. Entries that do not parse are
      // skipped.
      if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Port > 0) return uri.Port;
    }
    throw new InvalidOperationException("The application listens on no port yet; start it first.");
  }

  /// <summary>
  /// Writes the one line a parent process waits for, and flushes it: the prefix, <c>port=</c> the bound port,
  /// then each field as <c>key=value</c> with the value escaped, separated by single spaces.
  /// </summary>
  public static async Task AnnounceStartedAsync(WebApplication app, string readyPrefix, TextWriter? output, IEnumerable<KeyValuePair<string, string>> fields)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(readyPrefix);
    ArgumentNullException.ThrowIfNull(fields);
    var line = new StringBuilder(readyPrefix).Append(" port=").Append(Port(app).ToString(CultureInfo.InvariantCulture));
    // Values are escaped so a space cannot split a field ("a b" becomes "a%20b"). Keys are written
    // as given.
    foreach (var (key, value) in fields) line.Append(' ').Append(key).Append('=').Append(Uri.EscapeDataString(value));
    var writer = output ?? Console.Out;
    await writer.WriteLineAsync(line.ToString()).ConfigureAwait(false);
    // The flush lets a parent that reads through a pipe see the line at once.
    await writer.FlushAsync().ConfigureAwait(false);
  }
}
