/*
 * Pairs the started app with the remembered port it failed to reuse, and announces readiness
 * through LoopbackHost.
 */
namespace TauriKit.Sidecar.Loopback;

using Microsoft.AspNetCore.Builder;
using System.Globalization;

public sealed record RememberedStart(WebApplication App, int? PreviousPort)
{
  public async Task RunAnnouncingAsync(string readyPrefix, TextWriter? output = null, IEnumerable<KeyValuePair<string, string>>? fields = null)
  {
    // The previousPort entry, when present, goes ahead of any caller fields. For example,
    // PreviousPort 5123 adds previousPort with the value "5123" first.
    IEnumerable<KeyValuePair<string, string>> startupFields = PreviousPort is { } port
      ? new[] { new KeyValuePair<string, string>(LoopbackPort.PreviousPortField, port.ToString(CultureInfo.InvariantCulture)) }
      : Array.Empty<KeyValuePair<string, string>>();
    await LoopbackHost.AnnounceStartedAsync(App, readyPrefix, output, startupFields.Concat(fields ?? Array.Empty<KeyValuePair<string, string>>())).ConfigureAwait(false);
  }
}
