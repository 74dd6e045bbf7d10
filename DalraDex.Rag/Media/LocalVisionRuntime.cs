using LMSupply;
using LMSupply.Captioner;
using LMSupply.Captioner.Models;
using LMSupply.Lifecycle;
using LMSupply.Ocr;
using LMSupply.Ocr.Models;
using DalraDex.Rag.Services;
using FileFlux;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LocalCaptionerTools = LMSupply.Captioner.LocalCaptioner;
using LocalOcrTools = LMSupply.Ocr.LocalOcr;

namespace DalraDex.Rag.Media;

/// <summary>
/// The desktop's local image-understanding stack: PP-OCR text extraction plus an
/// on-device caption, loaded on first use and released at disposal. Models
/// download on demand with progress, through the model lifecycle and its
/// consent flow.
/// </summary>
public sealed partial class LocalVisionRuntime : ILocalVisionRuntime, IAsyncDisposable
{
	private readonly MediaRuntimeOptions _options;
	private readonly ILoggerFactory _loggerFactory;
	private readonly ILogger<LocalVisionRuntime> _logger;
	private readonly ModelLifecycle _lifecycle;
	/// <summary>
	/// Both counters go through Interlocked, so a reader on another thread never sees a
	/// half-written 64-bit value.
	/// </summary>
	private long _downloadBytes;
	private long _downloadTotal;
	/// <summary>
	/// Volatile because State reads it without taking _loadLock.
	/// </summary>
	private volatile MediaRuntimeState _state;
	/// <summary>
	/// Non-null means loaded. It is checked outside the lock as a fast path and checked again under
	/// _loadLock before anything is built.
	/// </summary>
	private LMSupplyImageToTextService? _service;
	/// <summary>
	/// Kept after load so a language switch can wrap the same caption model in a new service.
	/// </summary>
	private ICaptionerModel? _captioner;
	private readonly Lazy<IReadOnlyList<string>> _supportedLanguages;
	private string _ocrLanguage;
	private MediaRuntimeOptions.OcrLanguageSource _ocrLanguageSource;
	/// <summary>
	/// Serializes first load and language switches, the two places that replace _service.
	/// </summary>
	private readonly SemaphoreSlim _loadLock = new(1, 1);
	private readonly RememberedDownloadSizes _captionerSizes = new();
	private readonly RememberedDownloadSizes _ocrSizes = new();

	/// <summary>
	/// How the captioner download size is read. Defaults to LMSupply's query;
	/// tests swap it for a canned answer without touching the network.
	/// </summary>
	internal Func<string, CaptionerOptions, CancellationToken, Task<long>> DownloadSizeQuery { get; init; }
		= LocalCaptionerTools.GetDownloadSizeBytesAsync;

	/// <summary>
	/// How the text recognizer's download size is read. The OCR card quotes
	/// its own size, separate from the caption model's.
	/// </summary>
	internal Func<string, OcrOptions, CancellationToken, Task<long>> OcrDownloadSizeQuery { get; init; }
		= LocalOcrTools.GetDownloadSizeBytesAsync;

	/// <summary>
	/// Wall-clock source for the size question's deadline, so tests advance
	/// time deliberately rather than racing the runtime clock.
	/// </summary>
	internal TimeProvider Clock { get; init; } = TimeProvider.System;

	/// <summary>
	/// The longest the install dialog waits for the size; past it the size is
	/// left out.
	/// </summary>
	internal TimeSpan QuestionTimeout { get; init; } = DownloadQuestions.DefaultTimeout;

	/// <summary>
	/// Without a lifecycle, one is built over this runtime's own artifact
	/// providers (<see cref="Providers"/>).
	/// </summary>
	public LocalVisionRuntime(IOptions<MediaRuntimeOptions> options, ILoggerFactory loggerFactory, ModelLifecycle? lifecycle = null)
	{
		_options = options.Value;
		_loggerFactory = loggerFactory;
		_logger = loggerFactory.CreateLogger<LocalVisionRuntime>();
		_lifecycle = lifecycle ?? new ModelLifecycle(Providers(_options));
		// The catalog the OCR library can load and nothing else. Both the
		// language resolver and an explicit switch read this set, so they
		// cannot disagree about what "supported" means.
		_supportedLanguages = new Lazy<IReadOnlyList<string>>(() => LocalOcrTools.GetSupportedLanguages().ToList());
		(_ocrLanguage, _ocrLanguageSource) = MediaRuntimeOptions.ResolveOcrLanguage(
			_options.VisionOcrLanguage, System.Globalization.CultureInfo.CurrentUICulture, _supportedLanguages.Value);
		// The loud fallback: a choice was configured but has no recognizer,
		// so the resolver's fallback runs instead.
		if (_ocrLanguageSource == MediaRuntimeOptions.OcrLanguageSource.Fallback
			&& !string.IsNullOrWhiteSpace(_options.VisionOcrLanguage))
		{
			LogUnsupportedLanguage(_logger, _options.VisionOcrLanguage, _ocrLanguage);
		}
	}

	/// <summary>
	/// The text-recognition language in effect, a concrete catalog name.
	/// Decided at construction from the user's own choice or the resolver, and
	/// changed at run time by <see cref="SetOcrLanguageAsync"/>.
	/// </summary>
	public string OcrLanguage => _ocrLanguage;

	/// <summary>Where the effective language came from, and the basis of the
	/// "not supported" reason.</summary>
	public MediaRuntimeOptions.OcrLanguageSource OcrLanguageSource => _ocrLanguageSource;

	/// <summary>
	/// The recognition languages the OCR library can honour, so there is never
	/// a choice the app cannot act on. Read from the OCR catalog rather than
	/// listed by hand.
	/// </summary>
	public IReadOnlyList<string> SupportedOcrLanguages => _supportedLanguages.Value;

	/// <summary>
	/// Switches the text-recognition language at run time.
	/// </summary>
	/// <remarks>
	/// <para><c>Auto</c> re-resolves the operating system's languages right now,
	/// exactly as a restart would. An explicit tag is matched to the catalog the
	/// same way the configured value is, and a tag the cache cannot load is
	/// rejected with <see cref="ArgumentException"/> before anything is selected.</para>
	///
	/// <para>Before the OCR runtime is up the choice is remembered for first load;
	/// after it, the OCR half is swapped and disposed while the caption half
	/// survives. A switch landing mid-load waits its turn on the load lock.</para>
	/// </remarks>
	/// <exception cref="ArgumentException"><paramref name="language"/> has no
	/// recognizer in the supported catalog.</exception>
	public async Task SetOcrLanguageAsync(string language, CancellationToken cancellationToken)
	{
		string code;
		MediaRuntimeOptions.OcrLanguageSource source;
		// Auto resolves against the current UI culture as it stands now, with no configured value,
		// so a changed system language takes effect.
		if (MediaRuntimeOptions.IsOcrLanguageAuto(language))
		{
			(code, source) = MediaRuntimeOptions.ResolveOcrLanguage(
				configured: null, System.Globalization.CultureInfo.CurrentUICulture, _supportedLanguages.Value);
		}
		else
		{
			// The same matcher the configured value uses. A language without a
			// recognizer names what is available.
			code = MediaRuntimeOptions.MatchSupportedOcrLanguage(language, _supportedLanguages.Value)
				?? throw new ArgumentException(
					$"No text-recognition model for '{language}'. Available: {string.Join(", ", _supportedLanguages.Value)}.",
					nameof(language));
			// Only an explicit choice counts as User, and only User is written back to the options
			// below.
			source = MediaRuntimeOptions.OcrLanguageSource.User;
		}

		// The tag is validated before waiting, so an unknown language throws without queueing
		// behind a load.
		await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Before first load there is no service to swap. Recording the code is enough, because
			// LoadModelsAsync reads _ocrLanguage.
			if (_service is not null && code != _ocrLanguage)
			{
				LogSwitchingLanguage(_logger, _ocrLanguage, code);
				// The replacement is built before anything changes. If it throws, the old service
				// and the old language both stay in effect.
				var replacement = await Task.Run(
					() => LocalModelCache.GetOcrForLanguage(code, allowDownload: true),
					cancellationToken).ConfigureAwait(false);
				var previous = _service;
				// Shares the captioner already loaded, passed with ownsModels: false as at first
				// load.
				_service = new LMSupplyImageToTextService(
					replacement,
					_loggerFactory.CreateLogger<LMSupplyImageToTextService>(),
					_captioner,
					ownsModels: false);
				// The old service is disposed only after _service points at the replacement.
				await previous.DisposeAsync().ConfigureAwait(false);
			}
			_ocrLanguage = code;
			_ocrLanguageSource = source;
			// Auto clears the stored choice to null, which IsOcrLanguageAuto treats as following
			// the system language.
			_options.VisionOcrLanguage = source == MediaRuntimeOptions.OcrLanguageSource.User ? code : null;
		}
		finally
		{
			_loadLock.Release();
		}
	}

	/// <summary>
	/// Only NotInstalled is overridden. With both models cached it reads as Installed, while
	/// Downloading, Failed and Installed pass through unchanged.
	/// </summary>
	public MediaRuntimeState State => _state != MediaRuntimeState.NotInstalled || !IsModelCached
		? _state
		: MediaRuntimeState.Installed;

	public bool IsModelCached
	{
		get
		{
			try
			{
				// Both halves, so a half-deleted cache re-installs rather than
				// loading the caption with no OCR behind it, and a language
				// switch to a recognizer that is not cached yet reads as not
				// installed. A locked or unreadable cache folder reads as not
				// installed rather than crashing the settings page.
				return IsReady("captioner", _options.VisionCaptionerModel)
					&& IsReady("ocr", OcrLanguage);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
			{
				LogCacheProbeFailed(_logger, ex);
				// Any other exception from the probe still propagates.
				return false;
			}
		}
	}

	// Status is read through the lifecycle's documented façade.
	private bool IsReady(string kind, string modelId)
		=> _lifecycle.GetStatusAsync(kind, modelId).GetAwaiter().GetResult().State == ModelState.Ready;

	/// <summary>
	/// The two artifact providers this runtime uses: the OCR text recognizer
	/// and the caption model, both under the configured cache directory.
	/// </summary>
	public static IReadOnlyList<IModelArtifacts> Providers(MediaRuntimeOptions options)
	{
		// Both providers share one cache path, so status checks and downloads look in the same
		// place.
		ArgumentNullException.ThrowIfNull(options);
		return
		[
			new OcrArtifacts(new OcrOptions { CacheDirectory = options.ModelCacheBasePath }),
			new CaptionerArtifacts(new CaptionerOptions { CacheDirectory = options.ModelCacheBasePath }),
		];
	}

	/// <summary>
	/// Overall download percentage while the two models are being fetched, or
	/// <see langword="null"/> when not downloading.
	/// </summary>
	public double? DownloadProgressPercent
	{
		get
		{
			// The total is read first. Zero means no download is running, which is also where
			// DownloadAsync's finally leaves it. Example: 150,000,000 of 600,000,000 bytes gives
			// 25.0.
			var total = Interlocked.Read(ref _downloadTotal);
			return total <= 0 ? null : Interlocked.Read(ref _downloadBytes) * 100.0 / total;
		}
	}

	/// <summary>Message from the most recent failure, surfaced in Settings ▸ Models.</summary>
	public string? LastError { get; private set; }

	/// <summary>The captioner's repository id, or the configured alias when the
	/// catalog does not know it.</summary>
	internal string CaptionerRepoId => KnownCaptioner?.RepoId ?? _options.VisionCaptionerModel;

	/// <summary>The catalog entry the configured alias resolves to, when it is
	/// one — for the card's display name and licence.</summary>
	private CaptionerModelInfo? KnownCaptioner
		=> CaptionerModelRegistry.Default.TryResolveCatalog(_options.VisionCaptionerModel, out var known, out _)
			? known
			: null;

	/// <summary>
	/// The install card's caption half — size, repo, and the catalog's licence.
	/// Past the timeout the size is left out.
	/// </summary>
	public async Task<CaptionerDescription> DescribeCaptionerAsync(CancellationToken cancellationToken)
	{
		var known = KnownCaptioner;
		var alias = _options.VisionCaptionerModel;
		// Cached: there is nothing to confirm and nothing to ask.
		if (State == MediaRuntimeState.Installed)
		{
			return new CaptionerDescription(alias, CaptionerRepoId, known?.DisplayName, known?.License, DownloadBytes: null);
		}

		// A size that cannot be read in QuestionTimeout comes back without a size. The failure is
		// logged through onUnanswerable instead of surfacing to the dialog.
		var sizeBytes = await _captionerSizes.AskAsync(
			alias,
			question: ct => DownloadSizeQuery(alias, new CaptionerOptions(), ct),
			Clock,
			QuestionTimeout,
			onUnanswerable: ex => LogDescribeUnavailable(_logger, "captioner", alias, ex),
			cancellationToken).ConfigureAwait(false);
		return new CaptionerDescription(alias, CaptionerRepoId, known?.DisplayName, known?.License, sizeBytes);
	}

	/// <summary>
	/// The install card's text-recognizer pair at the chosen language, named
	/// after the recognition model.
	/// </summary>
	public async Task<ModelDownloadDescription> DescribeOcrAsync(CancellationToken cancellationToken)
	{
		// Captured once, so the model pair and the size query name the same language even if a
		// switch lands during the await.
		var language = _ocrLanguage;
		var pair = OcrPair(language);
		var displayName = pair.RecognitionModel.DisplayName;
		// Cached: there is nothing to confirm and nothing to ask.
		if (State == MediaRuntimeState.Installed)
		{
			return new ModelDownloadDescription(displayName, pair.License, DownloadBytes: null);
		}

		var sizeBytes = await _ocrSizes.AskAsync(
			language,
			question: ct => OcrDownloadSizeQuery(language, new OcrOptions(), ct),
			Clock,
			QuestionTimeout,
			onUnanswerable: ex => LogDescribeUnavailable(_logger, "text recognizer", language, ex),
			cancellationToken).ConfigureAwait(false);
		return new ModelDownloadDescription(displayName, pair.License, sizeBytes);
	}

	/// <summary>
	/// The detector/recognizer pair the cache downloads for a language. The
	/// detector is always the registry's "auto" entry; the recognizer follows
	/// the language. Read-only metadata — the lifecycle owns the downloads.
	/// </summary>
	private static OcrModelInfo OcrPair(string language)
		=> new(
			OcrDetectionModelRegistry.Default.Resolve("auto"),
			OcrRecognitionModelRegistry.Default.ResolveForLanguage(language));

	/// <summary>
	/// Downloads any missing model, then loads both. Idempotent and concurrency-safe:
	/// callers (the image-paste path, anticipatory bring-up) can race freely.
	/// </summary>
	public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
	{
		// Fast path without the lock. LoadModelsAsync checks again under it.
		if (_service is not null)
		{
			return;
		}
		// Downloads happen here, through consent. The load below passes allowDownload: false, so
		// loading never fetches anything itself.
		if (!IsModelCached)
		{
			await DownloadAsync(cancellationToken).ConfigureAwait(false);
		}
		// LoadModelsAsync loads on the thread pool — callers like the
		// image-paste path must never drive the UI synchronization context
		// into the load.
		await LoadModelsAsync(allowDownload: false, cancellationToken).ConfigureAwait(false);
	}

	// Downloads go through the one lifecycle this runtime is constructed with.
	private async Task DownloadAsync(CancellationToken cancellationToken)
	{
		// LastError is cleared on entry, so a retry does not show the previous failure.
		_state = MediaRuntimeState.Downloading;
		LastError = null;
		try
		{
			foreach (var (kind, modelId) in new[]
			{
				// The text recognizer first.
				("ocr", _ocrLanguage),
				("captioner", _options.VisionCaptionerModel),
			})
			{
				// Only a model that is not ready goes through the consented download.
				if ((await _lifecycle.GetStatusAsync(kind, modelId, cancellationToken).ConfigureAwait(false)).State != ModelState.Ready)
				{
					await ConsentedModelDownload.RunAsync(_lifecycle, kind, modelId, OnDownloadStatus, cancellationToken).ConfigureAwait(false);
				}
			}
		}
		catch (OperationCanceledException)
		{
			// A cancel goes back to NotInstalled, not Failed. LastError stays cleared and the card
			// offers install again.
			_state = MediaRuntimeState.NotInstalled;
			throw;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Failed keeps the message for Settings. The exception is rethrown, so the caller
			// still sees it.
			_state = MediaRuntimeState.Failed;
			LastError = ex.Message;
			LogLoadFailed(_logger, ex);
			throw;
		}
		finally
		{
			// Runs on every exit, so DownloadProgressPercent returns to null after success, cancel
			// or failure.
			Interlocked.Exchange(ref _downloadTotal, 0);
			Interlocked.Exchange(ref _downloadBytes, 0);
		}
	}

	private void OnDownloadStatus(ModelStatus status)
	{
		var progress = status.Progress;
		// Only the Downloading phase updates the counters. Other phases leave the last figures in
		// place.
		if (progress is not { Phase: DownloadPhase.Downloading })
		{
			return;
		}
		// Overall totals cover the whole model; the per-file figures stand in
		// when they are missing.
		Interlocked.Exchange(ref _downloadBytes, progress.OverallBytesDownloaded ?? progress.BytesDownloaded);
		Interlocked.Exchange(ref _downloadTotal, progress.OverallTotalBytes ?? progress.TotalBytes);
	}

	private async Task LoadModelsAsync(bool allowDownload, CancellationToken cancellationToken)
	{
		if (_service is not null)
		{
			return;
		}
		await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			if (_service is not null)
			{
				return;
			}

			// Loading is also reported as Downloading, because there is no separate loading state.
			_state = MediaRuntimeState.Downloading;
			LastError = null;
			try
			{
				LogLoading(_logger, _ocrLanguage, _options.VisionCaptionerModel);
				// ORT session construction is synchronous CPU work — keep it off the UI
				// synchronization context entirely, on a thread-pool task.
				var ocr = await Task.Run(
					() => LocalModelCache.GetOcrForLanguage(_ocrLanguage, allowDownload),
					cancellationToken).ConfigureAwait(false);
				var captioner = await Task.Run(
					() => LocalModelCache.GetCaptioner(_options.VisionCaptionerModel, onProgress: null, allowDownload),
					cancellationToken).ConfigureAwait(false);
				_captioner = captioner;
				_service = new LMSupplyImageToTextService(
					ocr,
					_loggerFactory.CreateLogger<LMSupplyImageToTextService>(),
					captioner,
					ownsModels: false);

				// Installed only once both models and the service exist.
				_state = MediaRuntimeState.Installed;
				LogLoaded(_logger, ocr.IsGpuActive);
			}
			catch (OperationCanceledException)
			{
				// A cancelled load returns to NotInstalled, the same as a cancelled download.
				_state = MediaRuntimeState.NotInstalled;
				throw;
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_state = MediaRuntimeState.Failed;
				LastError = ex.Message;
				LogLoadFailed(_logger, ex);
				throw;
			}
		}
		finally
		{
			_loadLock.Release();
		}
	}

	/// <summary>
	/// Extracts text and a caption from each image. Loads on first call; every
	/// image is processed (nothing the user deliberately attached is dropped).
	/// </summary>
	public async Task<IReadOnlyList<LocalVisionDescription>> DescribeAsync(
		IReadOnlyList<byte[]> images,
		CancellationToken cancellationToken)
	{
		if (_service is null)
		{
			// Never downloads. An uncached model throws, and only EnsureLoadedAsync fetches.
			if (!IsModelCached)
			{
				throw new LocalVisionNotInstalledException();
			}
			await LoadModelsAsync(allowDownload: false, cancellationToken).ConfigureAwait(false);
		}

		// An empty list still requires cached models and loads them before returning an empty
		// result.
		var results = new List<LocalVisionDescription>(images.Count);
		foreach (var image in images)
		{
			// ExtractTextAsync already moves its CPU-bound OCR and caption
			// inference onto the thread pool internally, so this call is safe
			// to make from the UI thread here.
			var result = await _service!.ExtractTextAsync(image, cancellationToken: cancellationToken)
				.ConfigureAwait(false);
			// A single failed image throws, and the results already gathered for earlier images
			// are discarded.
			if (result.ErrorMessage is not null)
			{
				throw new InvalidOperationException("Local image analysis failed: " + result.ErrorMessage);
			}
			results.Add(Split(result));
		}
		return results;
	}

	public async ValueTask DisposeAsync()
	{
		if (_service is not null)
		{
			await _service.DisposeAsync().ConfigureAwait(false);
		}
		_loadLock.Dispose();
	}

	/// <summary>
	/// Splits the image-to-text composite (<c>[Image: caption]...</c>)
	/// into its two parts. Unknown shape → caption unknown, whole text as description.
	/// </summary>
	internal static LocalVisionDescription Split(ImageToTextResult result)
	{
		// Null text is treated as empty, which yields a null caption and an empty description.
		var text = result.ExtractedText ?? string.Empty;
		const string imagePrefix = "[Image: ";

		// Example: "[Image: a cat] Hello" splits into caption "a cat" and description "Hello".
		if (!text.StartsWith(imagePrefix, StringComparison.Ordinal))
		{
			return new LocalVisionDescription(null, text.Trim());
		}

		// The first ']' after the prefix closes the caption, so a caption can never contain ']'.
		var close = text.IndexOf(']', imagePrefix.Length);
		if (close < 0)
		{
			return new LocalVisionDescription(null, text.Trim());
		}

		var caption = text[imagePrefix.Length..close].Trim();
		var description = text[(close + 1)..].Trim();
		// "[Image: ]text" gives a null caption rather than an empty one.
		return new LocalVisionDescription(caption.Length > 0 ? caption : null, description);
	}

	[LoggerMessage(Level = LogLevel.Information, Message = "Loading local vision models (OCR language: {Language}, captioner: {Captioner})")]
	private static partial void LogLoading(ILogger logger, string language, string captioner);

	[LoggerMessage(Level = LogLevel.Information, Message = "Local vision models loaded (OCR GPU: {Gpu})")]
	private static partial void LogLoaded(ILogger logger, bool gpu);

	[LoggerMessage(Level = LogLevel.Error, Message = "Local vision model load failed")]
	private static partial void LogLoadFailed(ILogger logger, Exception ex);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Vision model cache probe failed — treating the models as not installed")]
	private static partial void LogCacheProbeFailed(ILogger logger, Exception ex);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Configured OCR language '{Configured}' has no recognizer — using '{Effective}'")]
	private static partial void LogUnsupportedLanguage(ILogger logger, string configured, string effective);

	[LoggerMessage(Level = LogLevel.Warning, Message = "The {Part} download size for '{Model}' could not be read; the install dialog leaves it out")]
	private static partial void LogDescribeUnavailable(ILogger logger, string part, string model, Exception ex);

	[LoggerMessage(Level = LogLevel.Information, Message = "Switching OCR language {From} → {To}")]
	private static partial void LogSwitchingLanguage(ILogger logger, string from, string to);
}
