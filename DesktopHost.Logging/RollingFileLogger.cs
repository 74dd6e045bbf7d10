using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace DesktopHost.Logging;

/// <summary>Rolling file-provider settings, and the bounds you can expect from them.</summary>
public sealed class RollingFileLoggerOptions
{
    /// <summary>Directory where daily log files are written.</summary>
    public string Directory { get; set; } = "";

    /// <summary>File-name prefix, without the date or the <c>.log</c> suffix.</summary>
    public string FilePrefix { get; set; } = "";

    /// <summary>Prefix matched by the age-based cleanup; when null, <see cref="FilePrefix"/> is used.</summary>
    public string? RetentionPrefix { get; set; }

    /// <summary>Remove matching files last written longer ago than this. Default: 7 days.</summary>
    public TimeSpan RetainedFileTimeLimit { get; set; } = TimeSpan.FromDays(7);

    /// <summary>Keep at most this many own files in the directory; the current file is never removed. Default: 31.</summary>
    public int? RetainedFileCountLimit { get; set; } = 31;

    /// <summary>Start another part of the same date when the current file reaches this size. Default: 64 MiB.</summary>
    public long? FileSizeLimitBytes { get; set; } = 64 * 1024 * 1024;

    /// <summary>Clock used for dates and retention. Default: <see cref="TimeProvider.System"/>.</summary>
    public TimeProvider TimeProvider { get; set; } = TimeProvider.System;

    /// <summary>
    /// Called from the provider's constructor only; the provider keeps this object, so later
    /// changes to it go unchecked.
    /// </summary>
    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(Directory))
            throw new ArgumentException("A log directory is required.", nameof(Directory));
        if (string.IsNullOrWhiteSpace(FilePrefix))
            throw new ArgumentException("A file prefix is required.", nameof(FilePrefix));
        // The prefix becomes both part of a file name and of a search pattern.
        if (FilePrefix.AsSpan().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("The file prefix contains a character a file name cannot.", nameof(FilePrefix));
        if (RetainedFileTimeLimit <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(RetainedFileTimeLimit), "The age limit must be positive.");
        // "is < 1" matches only a non-null value, so null passes and means no count limit.
        if (RetainedFileCountLimit is < 1)
            throw new ArgumentOutOfRangeException(nameof(RetainedFileCountLimit), "Keep at least one file, or set null.");
        if (FileSizeLimitBytes is < 1)
            throw new ArgumentOutOfRangeException(nameof(FileSizeLimitBytes), "The size limit must be positive, or null.");
    }
}

/// <summary>Writes daily files by day and size, using invariant text, UTC times, and cleanup at start-up and on each new file.</summary>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    private readonly RollingFileLoggerOptions _options;
    private readonly ConcurrentDictionary<string, RollingFileLogger> _loggers = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the writer, day, part, disposed flag and CurrentFile; Open and the cleanup it runs
    /// happen under it.
    /// </summary>
    private readonly Lock _gate = new();
    private StreamWriter? _writer;
    private string _day = "";
    private int _part;
    private bool _disposed;

    /// <summary>Creates a provider and applies the retention rules once before the first message is written.</summary>
    public RollingFileLoggerProvider(RollingFileLoggerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        _options = options;
        Directory.CreateDirectory(options.Directory);
        // Runs with CurrentFile still null, so the count rule spares no file here.
        RemoveOldFiles();
    }

    /// <summary>Last file written, or null before the first time a message is accepted and after disposal.</summary>
    public string? CurrentFile { get; private set; }

    /// <summary>Returns a cached logger whose category is shortened at the last dot.</summary>
    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, name => new RollingFileLogger(ShortCategory(name), this));

    internal void Write(string category, LogLevel level, string message)
    {
        // Day and timestamp come from one instant, so a line never lands in the file of another
        // date; formatting stays outside the lock.
        var now = _options.TimeProvider.GetUtcNow();
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{now:yyyy-MM-ddTHH:mm:ss.fffZ} [{LevelName(level)}] [{category}] {message}");
        lock (_gate)
        {
            if (_disposed) return;
            // A new day starts again at part 0. The size is checked before writing, so a file can
            // pass the limit by one line.
            if (_writer is null || day != _day) Open(day, 0);
            else if (_options.FileSizeLimitBytes is { } limit && _writer.BaseStream.Length >= limit) Open(day, _part + 1);
            _writer.WriteLine(line);
        }
    }

    private void Open(string day, int part)
    {
        _writer?.Dispose();
        _writer = null; // keep a consistent closed state if the next open throws
        string path; FileStream stream;
        while (true)
        {
            path = Path.Combine(_options.Directory, FileName(day, part));
            // Append continues a file left from an earlier run; ReadWrite sharing lets others read
            // or append to it meanwhile.
            stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // Skips parts already full: with parts 0 and 1 at the limit, a request for part 0
            // opens part 2.
            if (_options.FileSizeLimitBytes is not { } limit || stream.Length < limit) break;
            stream.Dispose();
            part++;
        }
        // AutoFlush puts each line in the stream at once, so the Length used by the size check
        // includes it.
        _writer = new StreamWriter(stream) { AutoFlush = true };
        (_day, _part, CurrentFile) = (day, part, path);
        RemoveOldFiles();
    }

    /// <summary>
    /// Part 0 is prefix-yyyy-MM-dd.log; part 3 is prefix-yyyy-MM-dd.3.log.
    /// </summary>
    private string FileName(string day, int part) => part == 0
        ? _options.FilePrefix + "-" + day + ".log"
        : $"{_options.FilePrefix}-{day}.{part}.log";

    private void RemoveOldFiles()
    {
        var now = _options.TimeProvider.GetUtcNow().UtcDateTime;
        // The age rule matches any name starting with the prefix, with no dash or name check, so
        // it can reach files this provider did not write.
        var pattern = (_options.RetentionPrefix ?? _options.FilePrefix) + "*.log";
        foreach (var file in Enumerate(pattern))
            if (now - file.LastWriteTimeUtc > _options.RetainedFileTimeLimit) TryDelete(file);
        if (_options.RetainedFileCountLimit is { } count)
        {
            var current = CurrentFile is null ? null : Path.GetFullPath(CurrentFile);
            // The count rule only touches names IsOwnFileName accepts; newest first, ties broken
            // by name so the order is stable.
            foreach (var file in Enumerate(_options.FilePrefix + "-*.log").Where(f => f.Exists && IsOwnFileName(f.Name))
                         .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal).Skip(count))
                if (!string.Equals(file.FullName, current, StringComparison.OrdinalIgnoreCase)) TryDelete(file);
        }
    }

    private bool IsOwnFileName(string name)
    {
        if (!name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || !name.StartsWith(_options.FilePrefix + "-", StringComparison.OrdinalIgnoreCase)) return false;
        // The text between "prefix-" and ".log": "yyyy-MM-dd" for part 0, "yyyy-MM-dd.3" for part
        // 3.
        var rest = name.AsSpan(_options.FilePrefix.Length + 1, name.Length - _options.FilePrefix.Length - 1 - ".log".Length);
        if (rest.Length < 10 || !DateOnly.TryParseExact(rest[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return false;
        rest = rest[10..];
        // NumberStyles.None admits digits only, so a sign, a space or an empty part number rejects
        // the name.
        return rest.IsEmpty || (rest[0] == '.' && rest.Length > 1 && int.TryParse(rest[1..], NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    private FileInfo[] Enumerate(string pattern)
    {
        // A missing or unreadable directory yields no files instead of failing a write.
        try { return new DirectoryInfo(_options.Directory).GetFiles(pattern); }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    private static void TryDelete(FileInfo file)
    {
        try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } // a locked old file stays for a later cleanup
    }

    private static string ShortCategory(string category)
    {
        var dot = category.LastIndexOf('.');
        // "A.B.Worker" becomes "Worker"; a trailing dot, as in "A.", keeps the whole name.
        return dot >= 0 && dot < category.Length - 1 ? category[(dot + 1)..] : category;
    }

    private static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRACE",
        LogLevel.Debug => "DEBUG",
        LogLevel.Information => "INFO",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "ERROR",
        LogLevel.Critical => "CRIT",
        _ => "NONE",
    };

    /// <summary>Closes the file and makes this provider's later writes no-ops.</summary>
    public void Dispose()
    {
        // Set under the same lock Write takes, so no line is written after this returns.
        lock (_gate) { _disposed = true; _writer?.Dispose(); _writer = null; CurrentFile = null; }
        _loggers.Clear();
    }

    private sealed class RollingFileLogger(string category, RollingFileLoggerProvider provider) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            ArgumentNullException.ThrowIfNull(formatter);
            var message = formatter(state, exception);
            // The exception's full text, stack trace included, so one entry may span several
            // lines.
            if (exception is not null) message += " | " + exception;
            provider.Write(category, logLevel, message);
        }
    }
}

/// <summary>Registration of the rolling-file provider.</summary>
public static class RollingFileLoggingBuilderExtensions
{
    /// <summary>Registers a file-only provider, optionally adjusting the options before the provider is created.</summary>
    public static ILoggingBuilder AddRollingFile(this ILoggingBuilder builder, string directory, string filePrefix, Action<RollingFileLoggerOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var options = new RollingFileLoggerOptions { Directory = directory, FilePrefix = filePrefix };
        configure?.Invoke(options);
        // Options are validated and the directory created here, so bad options throw from
        // AddRollingFile.
        builder.AddProvider(new RollingFileLoggerProvider(options));
        return builder;
    }
}
