namespace Filer.Launcher.Services;

/// <summary>The WebView2 runtime discovery result.</summary>
public enum WebViewRuntime
{
    /// <summary>The runtime is present.</summary>
    Present,

    /// <summary>The runtime is not installed.</summary>
    Missing,

    /// <summary>The check itself could not run.</summary>
    Unknown,
}
