namespace DalraDex.Rag.Media;

/// <summary>Where a media runtime piece (ffmpeg, the speech model, the vision models) stands.</summary>
public enum MediaRuntimeState
{
    /// <summary>
    /// Zero, so a default value reads as not installed.
    /// </summary>
    NotInstalled = 0,
    Downloading,
    Installed,
    Failed,

    /// <summary>The name the host's completion path checks: installed and usable.</summary>
    Ready = Installed,
}
