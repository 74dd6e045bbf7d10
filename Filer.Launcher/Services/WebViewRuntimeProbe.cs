using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// What a UI version says about this computer's WebView2 runtime.
///
/// <para>
/// <see cref="Unknown"/> is a reading we could not take, not the absence of the runtime.
/// </para>
/// </summary>
public enum WebViewRuntime {
    /// <summary>The runtime is there.</summary>
    Present,
    /// <summary>This computer does not have the runtime.</summary>
    Missing,
    /// <summary>No reading was taken.</summary>
    Unknown,
}

/// <summary>
/// A UI version that cannot start because this computer has no WebView2 runtime.
/// </summary>
public sealed class WebViewRuntimeMissingException(string version)
    : InvalidOperationException($"UI v{version} needs the WebView2 runtime, which this computer does not have");

/// <summary>
/// Asks a UI version whether this computer carries a WebView2 runtime, before the version is
/// started.
/// </summary>
public static class WebViewRuntimeProbe {

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    // 20, not the 1 a program returns on any failure: the check's answer for a missing runtime
    // must not read as a crash.
    public const int MissingExitCode = 20;

    public const string CheckFlag = "--check-webview-runtime";

    /// <summary>
    /// Starts the UI with <see cref="CheckFlag"/> and reads its exit: 0 means the runtime is
    /// present, <see cref="MissingExitCode"/> that it is missing. Any other exit, no exit in time,
    /// or a UI that cannot be started is <see cref="WebViewRuntime.Unknown"/>.
    /// </summary>
    public static WebViewRuntime Ask(string slotDir, ILogger logger) {
        var exe = Path.Combine(slotDir, "Filer.exe");
        try {
            using var process = Process.Start(new ProcessStartInfo(exe, CheckFlag) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = slotDir,
            });
            if (process is null) {
                logger.LogWarning("WebView2 check: {Exe} did not start — leaving the start to probation", exe);
                return WebViewRuntime.Unknown;
            }
            if (!process.WaitForExit(Timeout)) {
                process.Kill(entireProcessTree: true);
                logger.LogWarning(
                    "WebView2 check: {Exe} gave no answer in {Seconds} s — leaving the start to probation",
                    exe, Timeout.TotalSeconds);
                return WebViewRuntime.Unknown;
            }
            return process.ExitCode switch {
                0 => WebViewRuntime.Present,
                MissingExitCode => WebViewRuntime.Missing,
                // Any other exit is the UI falling over rather than a reading.
                var code => LogUnknown(logger, exe, code),
            };
        } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            // A version that cannot be asked is one that cannot be asked, not one that is
            // unsupported.
            logger.LogWarning(ex, "WebView2 check: {Exe} could not be asked — leaving the start to probation", exe);
            return WebViewRuntime.Unknown;
        }
    }

    /// <summary>
    /// Logs an exit that is no reading, so a deployment whose check keeps failing shows in the
    /// log.
    /// </summary>
    private static WebViewRuntime LogUnknown(ILogger logger, string exe, int code) {
        logger.LogWarning("WebView2 check: {Exe} exited {Code} — leaving the start to probation", exe, code);
        return WebViewRuntime.Unknown;
    }
}
