using System.Globalization;

namespace DalraDex.Rag.Media;

/// <summary>
/// Settings of the media runtime: the ffmpeg build provisioned on demand, the speech model run by the
/// transcription worker, and the local vision models. Bound from the <c>MediaRuntime</c> section.
/// </summary>
public sealed class MediaRuntimeOptions
{
    /// <summary>
    /// Must match the configuration section these options bind from.
    /// </summary>
    public const string SectionName = "MediaRuntime";

    /// <summary>The ffmpeg executable's file name on this operating system.</summary>
    public static string FfmpegExecutableName { get; } = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>Where provisioned runtimes live; <c>~/.filer/runtimes</c> when unset.</summary>
    public string? RuntimesBasePath { get; set; }

    /// <summary>The pinned ffmpeg build; its binary lives under <c>runtimes/ffmpeg/&lt;version&gt;/</c>.</summary>
    public string FfmpegVersion { get; set; } = "8.1.2";

    /// <summary>The zip the pinned build is fetched from (a Windows build by default).</summary>
    public string FfmpegDownloadUrl { get; set; } = "https://www.gyan.dev/ffmpeg/builds/packages/ffmpeg-8.1.2-essentials_build.zip";

    /// <summary>SHA-256 (hex) the downloaded zip must have; a download that does not match is refused.</summary>
    public string FfmpegSha256 { get; set; } = "";

    /// <summary>Command line that starts the media worker; unset means this application with <c>--media-worker</c>.</summary>
    public string? WorkerCommand { get; set; }

    /// <summary>An idle worker is stopped after this long (zero keeps it running).</summary>
    public TimeSpan WorkerIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>How long a cancelled transcription may take to stop before the worker is restarted.</summary>
    public TimeSpan WorkerCancelGrace { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a starting worker has to answer its first ping.</summary>
    public TimeSpan WorkerReadyTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The speech-to-text model alias.</summary>
    public string WhisperModel { get; set; } = "default";

    public string? WhisperQuantizationHint { get; set; }

    /// <summary>Execution provider name for the speech model (e.g. <c>Cpu</c>); unset keeps the library default.</summary>
    public string? WhisperExecutionProvider { get; set; }

    /// <summary>Where downloaded models are cached; the LMSupply default cache when unset.</summary>
    public string? ModelCacheBasePath { get; set; }

    /// <summary>The text-recognition language the user chose; unset or <c>auto</c> follows the system's language.</summary>
    public string? VisionOcrLanguage { get; set; }

    /// <summary>The caption model alias.</summary>
    public string VisionCaptionerModel { get; set; } = "default";

    /// <summary>Where the effective OCR language came from.</summary>
    public enum OcrLanguageSource
    {
        User,
        Locale,
        Fallback,
    }

    /// <summary>
    /// A blank or whitespace-only path counts as unset.
    /// </summary>
    public string ResolveRuntimesBasePath()
        => string.IsNullOrWhiteSpace(RuntimesBasePath) ? FilerPaths.In("runtimes") : RuntimesBasePath;

    /// <summary>
    /// A blank or whitespace-only path falls back to the LMSupply default cache.
    /// </summary>
    public string ResolveModelCacheDirectory()
        => string.IsNullOrWhiteSpace(ModelCacheBasePath)
            ? LMSupply.Download.CacheManager.GetDefaultCacheDirectory()
            : ModelCacheBasePath;

    /// <summary>Whether <paramref name="language"/> asks for the system's language.</summary>
    public static bool IsOcrLanguageAuto(string? language)
        => string.IsNullOrWhiteSpace(language) || string.Equals(language.Trim(), "auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The catalog name <paramref name="language"/> stands for: the name itself, or the catalog entry
    /// of its language (a culture tag such as <c>ko-KR</c> matches <c>ko</c>); null when none.
    /// </summary>
    public static string? MatchSupportedOcrLanguage(string language, IReadOnlyList<string> supported)
    {
        // Surrounding spaces are ignored. An exact match returns the catalog's own spelling,
        // whatever case was asked for.
        var wanted = language.Trim();
        var exact = supported.FirstOrDefault(s => string.Equals(s, wanted, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        CultureInfo culture;
        try
        {
            // Underscore tags are accepted: "ko_KR" is looked up as "ko-KR". An unknown culture
            // means no match, not an exception.
            culture = CultureInfo.GetCultureInfo(wanted.Replace('_', '-'));
        }
        catch (CultureNotFoundException)
        {
            return null;
        }

        // Catalog order decides when several candidates match, not the order of this array.
        string[] names = [culture.Name, culture.TwoLetterISOLanguageName, culture.ThreeLetterISOLanguageName, culture.EnglishName];
        return supported.FirstOrDefault(s => names.Any(n => string.Equals(s, n, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The effective OCR language: the configured one when the catalog has it, else (only when nothing
    /// was chosen) the first UI culture in <paramref name="culture"/>'s chain that it has, else English
    /// or the first catalog entry.
    /// </summary>
    public static (string Language, OcrLanguageSource Source) ResolveOcrLanguage(
        string? configured, CultureInfo culture, IReadOnlyList<string> supported)
    {
        // A configured but unmatched language skips the locale walk and goes straight to the
        // fallback.
        if (!IsOcrLanguageAuto(configured))
        {
            if (MatchSupportedOcrLanguage(configured!, supported) is { } chosen)
                return (chosen, OcrLanguageSource.User);
        }
        else
        {
            // Walks the parent chain, for example ko-KR, then ko, then stops at the invariant
            // culture whose Name is empty.
            for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
            {
                if (MatchSupportedOcrLanguage(c.Name, supported) is { } local)
                    return (local, OcrLanguageSource.Locale);
            }
        }

        // English if the catalog has it, else the first entry. The literal "en" is used only for
        // an empty catalog.
        var fallback = MatchSupportedOcrLanguage("en", supported) ?? supported.FirstOrDefault() ?? "en";
        return (fallback, OcrLanguageSource.Fallback);
    }
}
