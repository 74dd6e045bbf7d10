/*
 * Registers the retrieval stack into dependency injection from the "FilerRag" configuration
 * section, plus media services from their own section. AddFilerRag binds the section into a local
 * options object that decides, at registration time, which services to register. It also registers
 * the same section for validated IOptions injection. The embedding step runs first because it
 * produces the effective vector dimension, model id and revision; these form the fingerprint
 * handed to the vector store. Most helpers return early when their feature flag is off and use
 * TryAdd, so the first registration of a service type wins. Many consumers take opt-in services
 * through GetService and receive null when that feature was skipped.
 */
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using FileFlux;
using FileFlux.Core;
using FluxFeed.Extensions;
using FluxImprover.QAGeneration;
using FluxImprover.QueryPreprocessing;
using FluxIndex.Core.Application.Interfaces;
using FluxIndex.Core.Domain.ValueObjects;
using LMSupply.Lifecycle;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Extensions;

/// <summary>
/// DI registration for DalraDex.Rag. Call <see cref="AddFilerRag"/> from host Program.cs.
/// </summary>
public static class ServiceCollectionExtensions
{
  /// <summary>
  /// Service key for the keyed ITextGenerationService used as the evaluation grader. It is
  /// registered and looked up in AddFilerCoreServices, and is public so other code can resolve the
  /// same keyed service.
  /// </summary>
  public const string EvalGraderKey = "filer-eval-grader";

  /// <summary>
  /// Registers all DalraDex.Rag services: vault, FileFlux, FluxIndex,
  /// embedding, reranking, OCR, chat, QA, search, sync, and eval.
  /// </summary>
  public static IServiceCollection AddFilerRag(
      this IServiceCollection services,
      IConfiguration configuration)
  {
    // Load and validate options
    var ragOptions = new FilerRagOptions();
    // This local copy drives the registration-time branching below. It is separate from the
    // IOptions instance, so the DataPath default assigned here affects only this copy and the
    // directory created from it.
    configuration.GetSection("FilerRag").Bind(ragOptions);
    // ValidateOnStart makes data-annotation failures surface when the host starts rather than at
    // first resolve. The local copy above is not run through this validation.
    services.AddOptions<FilerRagOptions>()
        .Bind(configuration.GetSection("FilerRag"))
        .ValidateDataAnnotations()
        .ValidateOnStart();

    // A null, empty or whitespace DataPath is replaced with the path that FilerPaths.In returns
    // for "data".
    if (string.IsNullOrWhiteSpace(ragOptions.DataPath))
    {
      ragOptions.DataPath = FilerPaths.In("data");
    }

    // CreateDirectory does nothing if the directory already exists. An invalid path throws here,
    // during registration.
    Directory.CreateDirectory(ragOptions.DataPath);

    // 1. Embedding service (resolves the vector dimension used by the store)
    services.AddFilerEmbedding(ragOptions, out var effectiveDimension, out var resolvedEmbeddingModel, out var embeddingRevision);
    // Consumers of the options see the effective dimension rather than the configured one.
    services.PostConfigure<FilerRagOptions>(o => o.VectorDimension = effectiveDimension);

    // 1b. Embedding identity — stamped into every row written under this vector space
    var embeddingFingerprint = new EmbeddingIdentity
    {
      Provider = ragOptions.Embedding.Provider,
      Model = resolvedEmbeddingModel,
      Dimension = effectiveDimension,
      Revision = embeddingRevision,
    }.Fingerprint;

    // 2. Vector store (SQLite-vec) + keyword search
    services.AddFilerVectorStore(ragOptions, effectiveDimension, embeddingFingerprint);

    // 3. Document pipeline: FileFlux + vault
    services.AddFilerDocumentPipeline(ragOptions);

    // 3b. Shared ModelLifecycle over the registered model artifacts.
    services.AddFilerModelLifecycle(ragOptions);

    // 4. Reranker (local, OpenAI-compatible, or none)
    services.AddFilerReranker(ragOptions);

    // 5. OCR + captioner (opt-in)
    services.AddFilerOcr(ragOptions);

    // 6. PII masking (opt-in)
    services.AddFilerPii(ragOptions);

    // 7. Offline models (opt-in)
    services.AddFilerOfflineModels(ragOptions);

    // 8. FluxImprover + text refinement (opt-in)
    services.AddFilerImprover(ragOptions);
    // Text refinement registers an ITextRefiner and a TextRefineOptions preset, which the search
    // service resolves as optional dependencies.
    services.AddFilerTextRefinement(ragOptions);

    // 9. URL file processing (opt-in)
    services.AddFilerUrlFile(ragOptions);
    // Web lookup has no feature flag and is registered on every call, unlike URL file processing
    // above it.
    services.AddFilerWebLookup();

    // 10. Chat service (optional)
    services.AddFilerChat(ragOptions);

    // 11. Vault, QA, Search, Eval, drift, and sync services
    services.AddFilerCoreServices(ragOptions);

    // 12. Embedding warmup
    services.AddFilerWarmup(ragOptions);

    // 13. Media runtime: ffmpeg, the transcription worker, local vision
    services.AddFilerMedia(configuration);

    // Returns the same collection so host calls can be chained.
    return services;
  }

  /// <summary>
  /// Registers the media runtime. Its options come from MediaRuntimeOptions.SectionName rather than
  /// from FilerRag, so this helper takes the raw configuration.
  /// </summary>
  private static IServiceCollection AddFilerMedia(
      this IServiceCollection services,
      IConfiguration configuration)
  {
    // Bound without validation. Invalid values surface only where the media services read them.
    services.AddOptions<DalraDex.Rag.Media.MediaRuntimeOptions>()
        .Bind(configuration.GetSection(DalraDex.Rag.Media.MediaRuntimeOptions.SectionName));
    // TryAdd keeps any TimeProvider the host registered earlier, such as a fake clock in tests.
    // The system clock is used only when none exists.
    services.TryAddSingleton(TimeProvider.System);
    // Named client for the ffmpeg provisioner. Consumers obtain it through IHttpClientFactory
    // using this exact name.
    services.AddHttpClient("FfmpegProvisioner");
    services.TryAddSingleton<DalraDex.Rag.Media.FfmpegProvisioner>();
    services.TryAddSingleton<DalraDex.Rag.Media.FfmpegConverter>();
    // The process guardian is optional. GetService passes null to the worker client when no
    // ProcessGuardian is registered.
    services.TryAddSingleton(sp => new DalraDex.Rag.Media.Worker.MediaWorkerClient(
        sp.GetRequiredService<IOptions<DalraDex.Rag.Media.MediaRuntimeOptions>>(),
        sp.GetRequiredService<ILoggerFactory>(),
        sp.GetRequiredService<TimeProvider>(),
        sp.GetService<ChildProcessGuard.ProcessGuardian>()));
    // The transcription service depends on the single MediaWorkerClient registered above, so both
    // share one worker client per container.
    services.TryAddSingleton(sp => new DalraDex.Rag.Media.TranscriptionService(
        sp.GetRequiredService<IOptions<DalraDex.Rag.Media.MediaRuntimeOptions>>(),
        sp.GetRequiredService<DalraDex.Rag.Media.Worker.MediaWorkerClient>(),
        sp.GetRequiredService<ILogger<DalraDex.Rag.Media.TranscriptionService>>(),
        sp.GetRequiredService<TimeProvider>()));
    // The interface maps to LocalVisionRuntime through an explicit factory. It receives only the
    // options and the logger factory.
    services.TryAddSingleton<DalraDex.Rag.Media.ILocalVisionRuntime>(sp => new DalraDex.Rag.Media.LocalVisionRuntime(
        sp.GetRequiredService<IOptions<DalraDex.Rag.Media.MediaRuntimeOptions>>(),
        sp.GetRequiredService<ILoggerFactory>()));
    // Built with the shared TimeProvider, so a host-supplied clock also governs the timing of
    // install requests.
    services.TryAddSingleton(sp => new DalraDex.Rag.Media.MediaInstallRequests(sp.GetRequiredService<TimeProvider>()));
    // Registered last because its constructor dependencies are resolved by the container from the
    // registrations above.
    services.TryAddSingleton<DalraDex.Rag.Media.MediaService>();
    return services;
  }

  /// <summary>
  /// Registers IEmbeddingService and reports the effective dimension, model id and revision through
  /// the out parameters. A provider other than "local" or "openai" registers nothing and returns
  /// the configured values unchanged.
  /// </summary>
  private static IServiceCollection AddFilerEmbedding(
      this IServiceCollection services,
      FilerRagOptions ragOptions,
      out int effectiveDimension,
      out string resolvedEmbeddingModel,
      out string? embeddingRevision)
  {
    // Defaults used by the "openai" path and by unknown providers. Only the "local" path
    // overwrites them.
    effectiveDimension = ragOptions.VectorDimension;
    resolvedEmbeddingModel = ragOptions.Embedding.Model;
    // The revision stays null unless the provider is local.
    embeddingRevision = null;

    // The match is case-insensitive, so "Local" and "LOCAL" also select this branch.
    if (string.Equals(ragOptions.Embedding.Provider, "local", StringComparison.OrdinalIgnoreCase))
    {
      // Resolved before the branch below so that both the deferred and the eager paths report a
      // revision.
      embeddingRevision = LMSupplyEmbeddingService.ResolveEffectiveRevision(ragOptions.Embedding.Model, null, null);

      // Resolve metadata without loading weights; fall back to an eager load
      // below when the catalog can't describe the model.
      var embeddingModel = ragOptions.Embedding.Model;
      // Null when no execution provider is configured or the name does not parse; LMSupply then
      // uses its default.
      var embedderOptions = BuildEmbedderOptions(ragOptions.Embedding.LocalExecutionProvider);
      // On success, the dimension and model id come from catalog metadata and no weights are
      // loaded during registration.
      if (EmbeddingMetadataResolver.TryResolve(embeddingModel, out var metadata))
      {
        effectiveDimension = metadata.Dimension;
        resolvedEmbeddingModel = metadata.ModelId;

        // Plain locals captured by the factory below, so the singleton is built from these two
        // values.
        var model = metadata.ModelId;
        var dimension = metadata.Dimension;
        // The loader uses the configured model name, not metadata.ModelId; it runs only when the
        // service first needs the model.
        Func<LMSupply.Embedder.IEmbeddingModel> load = () => LocalModelCache.GetEmbedder(embeddingModel, embedderOptions);
        // The observer is registered in both local paths so the vector space revision is tracked
        // either way.
        services.TryAddSingleton<VectorSpaceRevisionObserver>();
        services.TryAddSingleton<IEmbeddingService>(
            sp =>
            {
              // Deferred: the model loads on first use; the observer is notified once it does.
              var observer = sp.GetRequiredService<VectorSpaceRevisionObserver>();
              // OnModelLoaded is passed as a callback and runs when the deferred load completes.
              return new LMSupplyEmbeddingService(model, dimension, load, observer.OnModelLoaded);
            });
        // Returning here skips the synchronous fallback load below.
        return services;
      }

      // Load synchronously for vector dimension resolution (fallback path)
      Console.Error.WriteLine($"[FilerRag] Loading local embedding model '{embeddingModel}' — typically 10–15 s; "
          + "a first start may download the model and take several minutes");
      // Times the blocking load for the completion message written to standard error.
      var sw = System.Diagnostics.Stopwatch.StartNew();
      LMSupply.Embedder.IEmbeddingModel preloaded;
      // While GetEmbedder blocks, the ticker reports elapsed time on a 15-second interval. The
      // using block disposes it when the load returns or throws.
      using (LoadProgressTicker.Start(TimeSpan.FromSeconds(15),
          elapsed => Console.Error.WriteLine(
              $"[FilerRag] Still loading embedding model — {elapsed:F0}s elapsed (a first start may be downloading the model)")))
      {
        // Blocks AddFilerRag until the model is available. A load failure propagates out of
        // registration.
        preloaded = LocalModelCache.GetEmbedder(embeddingModel, embedderOptions);
      }
      sw.Stop();
      Console.Error.WriteLine($"[FilerRag] Embedding model loaded in {sw.Elapsed.TotalSeconds:F1}s (dim={preloaded.Dimensions})");

      // Dimension and model id come from the loaded model and replace the configured values. For
      // example, a configured dimension of 384 yields 768 if the model reports 768.
      effectiveDimension = preloaded.Dimensions;
      resolvedEmbeddingModel = preloaded.ModelId;

      services.TryAddSingleton<VectorSpaceRevisionObserver>();
      services.TryAddSingleton<IEmbeddingService>(
          sp =>
          {
            var observer = sp.GetRequiredService<VectorSpaceRevisionObserver>();
            // The model is already loaded, so the observer is notified when the singleton factory
            // runs, which happens once per container.
            observer.OnModelLoaded(preloaded);
            return new LMSupplyEmbeddingService(preloaded);
          });
    }
    else if (string.Equals(ragOptions.Embedding.Provider, "openai", StringComparison.OrdinalIgnoreCase))
    {
      // Unlike the local paths, the OpenAI-compatible provider trusts the configured
      // VectorDimension. The same value also reaches the vector store.
      var embeddingConfig = ragOptions.Embedding;
      var dimension = ragOptions.VectorDimension;
      services.TryAddSingleton<IEmbeddingService>(
          (sp) =>
          {
            // The logger is resolved inside the factory, so construction waits until
            // IEmbeddingService is first requested.
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OpenAICompatibleEmbeddingService>>();
            return new OpenAICompatibleEmbeddingService(
                embeddingConfig.Endpoint,
                embeddingConfig.ApiKey,
                embeddingConfig.Model,
                dimension,
                logger,
                embeddingConfig.Headers);
          });
    }

    return services;
  }

  /// <summary>
  /// Registers the SQLite vector store sized to the effective dimension, keyword search, and the
  /// hosted services that prepare both.
  /// </summary>
  private static IServiceCollection AddFilerVectorStore(
      this IServiceCollection services,
      FilerRagOptions ragOptions,
      int effectiveDimension,
      string? embeddingFingerprint)
  {
    // The dimension here must equal the embedder's output. Both come from the same
    // effectiveDimension computed in AddFilerEmbedding.
    FluxIndex.Storage.SQLite.ServiceCollectionExtensions.AddSQLiteVecVectorStore(services, options =>
    {
      options.DatabasePath = ragOptions.DatabasePath;
      options.VectorDimension = effectiveDimension;
      options.UseSQLiteVec = true;
      // AutoMigrate lets the store apply its schema migrations itself.
      options.AutoMigrate = true;
      // Enables the store's in-memory fallback when the SQLite setup errors.
      options.FallbackToInMemoryOnError = true;

      // Embedding identity: every row written through this registration is
      // stamped with the provider/model/dimension/revision it was embedded under.
      options.EmbeddingFingerprint = embeddingFingerprint;
      // SQLite's automatic WAL checkpointing is turned off.
      options.WalAutocheckpoint = 0;
    });

    // Binds the vector store to the active embedding identity.
    services.AddHostedService<VectorStoreIdentityBinder>();

    // Keyword search on SQLite, plus a hosted service that initializes its schema.
    FluxIndex.Storage.SQLite.SQLiteKeywordSearchServiceCollectionExtensions.AddSQLiteKeywordSearch(services);
    // Hosted service that initializes the keyword search schema when the host starts.
    services.AddHostedService<KeywordSearchSchemaInitializer>();

    return services;
  }

  /// <summary>
  /// Registers FileFlux document reading and the file vault backed by FluxIndex, passing the
  /// configured vault path, size limit and chunking settings.
  /// </summary>
  private static IServiceCollection AddFilerDocumentPipeline(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    // FileFlux supplies the IDocumentReaderFactory that SupportedFormats reads from below.
    FileFlux.ServiceCollectionExtensions.AddFileFlux(services);

    // SupportedFormats is derived from the registered document reader factory.
    services.AddSingleton(sp =>
    {
      // Resolving through a child scope lets this singleton factory obtain the reader factory even
      // if FileFlux registers it as scoped. The scope is disposed once SupportedFormats is built.
      using var scope = sp.CreateScope();
      return new SupportedFormats(scope.ServiceProvider.GetRequiredService<IDocumentReaderFactory>());
    });

    FluxFeed.Extensions.ServiceCollectionExtensions.AddFileVaultWithFluxIndex(
        services,
        options =>
        {
          // The vault path and maximum size are copied from the local options at registration
          // time.
          options.VaultBasePath = ragOptions.VaultPath;
          options.MaxFileSizeMB = ragOptions.MaxFileSizeMB;
          options.EnableBackgroundProcessing = true;
          // The vault is allowed to run when git is missing.
          options.AllowMissingGit = true;
          // AllowedExtensions left at the upstream default.
          options.Chunking.Strategy = ragOptions.Chunking.Strategy;
          options.Chunking.MaxChunkSize = ragOptions.Chunking.MaxChunkSize;
          options.Chunking.OverlapSize = ragOptions.Chunking.OverlapSize;
          options.Chunking.Language = ragOptions.Chunking.Language;
          // Entries are copied one key at a time. Configured formats overwrite matching default
          // entries, and default entries with other keys stay. For example, with two configured
          // formats and three defaults under other keys, the result holds five entries.
          foreach (var (key, value) in ragOptions.Chunking.FormatStrategies)
          {
            options.Chunking.FormatStrategies[key] = value;
          }
        });

    return services;
  }

  /// <summary>
  /// Collects model artifact registrations for the offline generator and the local reranker, then
  /// builds one ModelLifecycle over them.
  /// </summary>
  private static IServiceCollection AddFilerModelLifecycle(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    // LocalModelLoadOptions wraps the local options object captured at registration.
    services.TryAddSingleton(_ => new LocalModelLoadOptions(ragOptions));

    // The offline generator's artifacts take part in the lifecycle.
    if (ragOptions.Offline.Enabled)
    {
      // AddSingleton rather than TryAdd, so each enabled feature adds its own IModelArtifacts
      // entry alongside the others.
      services.AddSingleton<IModelArtifacts>(sp => sp.GetRequiredService<LocalModelLoadOptions>().GeneratorArtifacts());
    }

    // So does the reranker when it runs locally.
    if (string.Equals(ragOptions.Reranker.Provider, "local", StringComparison.OrdinalIgnoreCase))
    {
      // Reranker artifacts are built from default RerankerOptions, not from the configured
      // reranker model.
      services.AddSingleton<IModelArtifacts>(_ => new LMSupply.Reranker.RerankerArtifacts(new LMSupply.Reranker.RerankerOptions()));
    }

    // GetServices returns every IModelArtifacts registered above. With the offline generator off
    // and a non-local reranker, the lifecycle receives an empty sequence.
    services.TryAddSingleton(sp => new ModelLifecycle(sp.GetServices<IModelArtifacts>()));
    return services;
  }

  /// <summary>
  /// Registers reranker availability and its installer, then an IReranker chosen by provider and
  /// Enabled. When no IReranker is registered, the search service receives null.
  /// </summary>
  private static IServiceCollection AddFilerReranker(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    // Availability and installer are registered even when the provider is "none".
    var rerankerOptions = ragOptions.Reranker;
    // Depends on the ModelLifecycle from AddFilerModelLifecycle. The logger is optional here,
    // unlike in the installer.
    services.TryAddSingleton<IRerankerAvailability>(sp => new RerankerAvailability(
        rerankerOptions,
        sp.GetRequiredService<ModelLifecycle>(),
        sp.GetService<Microsoft.Extensions.Logging.ILogger<RerankerAvailability>>()));
    // The installer shares the single IRerankerAvailability instance with the rest of the
    // container.
    services.TryAddSingleton(sp => new RerankerInstaller(
        rerankerOptions,
        sp.GetRequiredService<IRerankerAvailability>(),
        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RerankerInstaller>>(),
        sp.GetRequiredService<ModelLifecycle>()));

    // With provider "none", no IReranker is registered at all.
    if (string.Equals(ragOptions.Reranker.Provider, "none", StringComparison.OrdinalIgnoreCase))
    {
      return services;
    }

    // isLocal is computed once and reused by both the disabled branch and the enabled branch
    // below.
    bool isLocal = string.Equals(ragOptions.Reranker.Provider, "local", StringComparison.OrdinalIgnoreCase);

    // A disabled local reranker is resolved per use, and only when its weights
    // are already present without a download; otherwise it resolves to null.
    if (isLocal && !ragOptions.Reranker.Enabled)
    {
      var rerankerModel = ragOptions.Reranker.Model;
      // Transient, so readiness is re-checked on each resolve. Once the weights are present
      // without a download, later resolves return a reranker and earlier ones return null.
      services.TryAddTransient<IReranker>(sp =>
          sp.GetRequiredService<IRerankerAvailability>().ReadyWithoutDownload
              ? new PerUseReranker(new LMSupplyRerankerService(
                  LocalModelCache.GetReranker(rerankerModel),
                  sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LMSupplyRerankerService>>()))
              : null);
      // Prevents the singleton local registration below from running for a disabled local
      // reranker.
      return services;
    }
    else if (!ragOptions.Reranker.Enabled)
    {
      // A disabled non-local reranker registers no IReranker.
      return services;
    }

    // From here on Enabled is true. A provider that is neither "local" nor "openai" still
    // registers no IReranker.
    if (isLocal)
    {
      var rerankerModel = ragOptions.Reranker.Model;
      // Singleton factory, so the model is fetched from LocalModelCache once per container, on the
      // first resolve.
      services.TryAddSingleton<IReranker>(sp =>
      {
        // Loaded on first resolve, not at startup.
        var model = LocalModelCache.GetReranker(rerankerModel);
        var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LMSupplyRerankerService>>();
        return new LMSupplyRerankerService(model, logger);
      });
    }
    else if (string.Equals(ragOptions.Reranker.Provider, "openai", StringComparison.OrdinalIgnoreCase))
    {
      // Endpoint, key, model and headers are captured from the local options at registration time.
      var rerankerConfig = ragOptions.Reranker;
      services.TryAddSingleton<IReranker>(sp =>
      {
        var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OpenAICompatibleRerankerService>>();
        return new OpenAICompatibleRerankerService(
            rerankerConfig.Endpoint,
            rerankerConfig.ApiKey,
            rerankerConfig.Model,
            logger,
            rerankerConfig.Headers);
      });
    }

    return services;
  }

  /// <summary>
  /// Registers OCR-based image-to-text when OCR is enabled, with an optional captioner layered on
  /// top.
  /// </summary>
  private static IServiceCollection AddFilerOcr(this IServiceCollection services, FilerRagOptions ragOptions)
  {
    // With OCR off, neither IOcr, the captioner nor IImageToTextService is registered, even if the
    // captioner flag is set.
    if (!ragOptions.Ocr.Enabled)
    {
      return services;
    }

    var ocrOptions = ragOptions.Ocr;
    // Created on first resolve, so model loading is deferred until image text is needed.
    services.TryAddSingleton<LMSupply.Ocr.IOcr>(sp =>
    {
      // An explicit recognition model overrides the language-based selection below.
      var overrideRecognition = ocrOptions.RecognitionModel;
      // Any non-empty recognition model selects the explicit pair; the configured detection model
      // is passed along unchanged.
      if (!string.IsNullOrEmpty(overrideRecognition))
        return LocalModelCache.GetOcr(ocrOptions.DetectionModel, overrideRecognition);
      // Otherwise the models are chosen by language.
      return LocalModelCache.GetOcrForLanguage(ocrOptions.Language, true);
    });
    // The captioner is opt-in on top of OCR.
    if (ragOptions.Captioner.Enabled)
    {
      // The captioner's maximum length is taken from configuration.
      var captionerOptions = ragOptions.Captioner;
      services.TryAddSingleton<LMSupply.Captioner.ICaptionerModel>(_ =>
        LocalModelCache.GetCaptioner(
            captionerOptions.Model,
            new LMSupply.Captioner.CaptionerOptions { MaxLength = captionerOptions.MaxLength },
            true));
    }
    // IImageToTextService always wraps the OCR model and adds the captioner only when one was
    // registered.
    services.TryAddSingleton<IImageToTextService>(sp =>
    {
      var ocr = sp.GetRequiredService<LMSupply.Ocr.IOcr>();
      var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LMSupplyImageToTextService>>();
      // Optional: null when the captioner is not registered.
      var captioner = sp.GetService<LMSupply.Captioner.ICaptionerModel>();
      // The captioner argument is null when the captioner is disabled.
      return new LMSupplyImageToTextService(ocr, logger, captioner);
    });

    return services;
  }

  /// <summary>
  /// Registers a PII masker when PII masking is enabled.
  /// </summary>
  private static IServiceCollection AddFilerPii(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    if (!ragOptions.Pii.Enabled)
      return services;

    // Case-insensitive parse. A missing or unrecognized strategy name falls back to Replace, and
    // "replace" maps to Replace as well.
    var strategy = Enum.TryParse<FluxCurator.Core.Domain.MaskingStrategy>(ragOptions.Pii.Strategy, ignoreCase: true, out var parsed)
        ? parsed
        : FluxCurator.Core.Domain.MaskingStrategy.Replace;
    // Languages and minimum confidence come from configuration. The masked types are fixed to
    // email, phone, SSN and credit card and cannot be configured.
    var options = new FluxCurator.Core.Domain.PIIMaskingOptions
    {
      LanguageCodes = ragOptions.Pii.Languages,
      Strategy = strategy,
      MinConfidence = ragOptions.Pii.MinConfidence,
      TypesToMask = FluxCurator.Core.Domain.PIIType.Email | FluxCurator.Core.Domain.PIIType.Phone | FluxCurator.Core.Domain.PIIType.SSN | FluxCurator.Core.Domain.PIIType.CreditCard,
    };
    // The masker is constructed here during registration and registered as an instance, not
    // through a factory.
    services.TryAddSingleton<FluxCurator.Core.Core.IPIIMasker>(
        new FluxCurator.Core.Infrastructure.PII.PIIMasker(options));

    return services;
  }

  /// <summary>
  /// Registers the local model manager, the inference gate, route activity and the generator proxy,
  /// but only in offline mode.
  /// </summary>
  private static IServiceCollection AddFilerOfflineModels(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    if (!ragOptions.Offline.Enabled)
      return services;

    // The container constructs LocalModelManager from its own dependencies.
    services.TryAddSingleton<LocalModelManager>();

    services.TryAddSingleton(_ => new LocalInferenceGate());
    services.TryAddSingleton(_ => new LocalRouteActivity());

    // The generator is served through a proxy over the local model.
    services.TryAddSingleton<LMSupply.Generator.Abstractions.IGeneratorModel, LocalModelProxy>();
    return services;
  }

  /// <summary>
  /// Registers the text generation service used by FluxImprover, then FluxImprover itself, and in
  /// online mode a document analysis service.
  /// </summary>
  private static IServiceCollection AddFilerImprover(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    if (!ragOptions.Improver.Enabled)
    {
      return services;
    }

    // Offline + LMSupply generator → run everything in-process; no cloud, no external server.
    if (ragOptions.Offline.Enabled)
    {
      var offlineOptions = ragOptions.Offline;
      // Offline mode requires the IGeneratorModel from AddFilerOfflineModels, which registers it
      // under the same Offline.Enabled flag.
      services.TryAddSingleton<FluxImprover.Services.ITextGenerationService>(sp =>
      {
        var generator = sp.GetRequiredService<LMSupply.Generator.Abstractions.IGeneratorModel>();
        var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LMSupplyGeneratorCompletionService>>();
        return new LMSupplyGeneratorCompletionService(
            generator, logger, offlineOptions.Temperature, offlineOptions.MaxTokens);
      });
    }
    else
    {
      // Otherwise FilerRag:Improver:Endpoint points at an OpenAI-compatible server.
      var improverOptions = ragOptions.Improver;
      // Online mode sends the configured endpoint, key and model to an OpenAI-compatible
      // completion service.
      services.TryAddSingleton<FluxImprover.Services.ITextGenerationService>(sp =>
      {
        var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OpenAICompatibleCompletionService>>();
        return new OpenAICompatibleCompletionService(improverOptions.Endpoint, improverOptions.ApiKey, improverOptions.Model, logger);
      });
    }

    // FluxImprover services are registered as scoped.
    FluxImprover.ServiceCollectionExtensions.AddFluxImprover(services, ServiceLifetime.Scoped);

    // Document analysis reuses the Improver endpoint; offline mode does without it.
    if (!ragOptions.Offline.Enabled)
    {
      var analysisConfig = ragOptions.Improver; // reuse Improver endpoint/model/key, not a separate config
      // Document analysis uses the Improver's endpoint, key and model, so it targets the same
      // server.
      services.TryAddSingleton<FileFlux.IDocumentAnalysisService>(sp =>
      {
        var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FileFlux.Infrastructure.Services.OpenAICompatibleDocumentAnalysisService>>();
        return new FileFlux.Infrastructure.Services.OpenAICompatibleDocumentAnalysisService(analysisConfig.Endpoint, analysisConfig.ApiKey, analysisConfig.Model, logger);
      });
    }

    return services;
  }

  /// <summary>
  /// Registers the shared text refiner and a refinement preset chosen by name.
  /// </summary>
  private static IServiceCollection AddFilerTextRefinement(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    if (!ragOptions.TextRefinement.Enabled)
    {
      return services;
    }

    // Matching is exact and case-sensitive. For example, "light" or an unset preset falls through
    // to Standard.
    var preset = ragOptions.TextRefinement.Preset switch
    {
      "Light" => FluxCurator.Core.Domain.TextRefineOptions.Light,
      "Standard" => FluxCurator.Core.Domain.TextRefineOptions.Standard,
      "ForWebContent" => FluxCurator.Core.Domain.TextRefineOptions.ForWebContent,
      "ForKorean" => FluxCurator.Core.Domain.TextRefineOptions.ForKorean,
      "ForPdfContent" => FluxCurator.Core.Domain.TextRefineOptions.ForPdfContent,
      "ForTokenOptimization" => FluxCurator.Core.Domain.TextRefineOptions.ForTokenOptimization,
      "ForAggressiveTokenOptimization" => FluxCurator.Core.Domain.TextRefineOptions.ForAggressiveTokenOptimization,
      _ => FluxCurator.Core.Domain.TextRefineOptions.Standard,
    };

    // TryAddSingleton registrations keep this resilient if the host
    // already provides these services.
    services.TryAddSingleton<FluxCurator.Core.ITextRefiner>(FluxCurator.Core.Infrastructure.Refining.TextRefiner.Instance);
    // Registered under its own type, TextRefineOptions, which is how the search service finds the
    // preset.
    services.TryAddSingleton(preset);

    return services;
  }

  /// <summary>
  /// Registers WebFlux, URL file options and the scoped URL content service when URL files are
  /// enabled.
  /// </summary>
  private static IServiceCollection AddFilerUrlFile(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    if (!ragOptions.UrlFile.Enabled)
    {
      return services;
    }

    WebFlux.Extensions.ServiceCollectionExtensions.AddWebFlux(services);

    // Values are copied from the local options. Because this branch runs only when enabled,
    // Enabled is always true here.
    services.Configure<FilerUrlFileOptions>(o =>
    {
      var urlCfg = ragOptions.UrlFile;
      o.Enabled = urlCfg.Enabled;
      o.TimeoutSeconds = urlCfg.TimeoutSeconds;
      o.OutputFormat = urlCfg.OutputFormat;
      o.RemoveBoilerplate = urlCfg.RemoveBoilerplate;
      o.MaxContentLength = urlCfg.MaxContentLength;
    });

    services.AddScoped<UrlFileContentService>();
    // Aliases the interface to the concrete scoped instance, so both resolve to the same object
    // within a scope.
    services.AddScoped<IUrlContentExtractor>(sp => sp.GetRequiredService<UrlFileContentService>());

    return services;
  }

  // Site lookup, exposed to the host through FilerSiteExplorerService.
  private static IServiceCollection AddFilerWebLookup(this IServiceCollection services)
  {
    // A singleton SiteExplorer shared across scopes, wrapped by a scoped FilerSiteExplorerService.
    services.TryAddSingleton<WebLookup.SiteExplorer>();
    services.AddScoped<FilerSiteExplorerService>();
    return services;
  }

  /// <summary>
  /// Registers the chat route resolver and chat completion when chat is enabled. FilerChatService
  /// is registered in every case.
  /// </summary>
  private static IServiceCollection AddFilerChat(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    if (ragOptions.Chat.Enabled)
    {
      var chatConfig = ragOptions.Chat;

      services.TryAddSingleton<DalraDex.Rag.Services.LiveChatRouteResolver>(sp =>
      {
        // A null root means no UI config file is read. That happens when FILER_SKIP_UI_CONFIG is
        // exactly "1" or GPUSTACK_ENDPOINT is non-empty; "true" does not count.
        var root = System.Environment.GetEnvironmentVariable("FILER_SKIP_UI_CONFIG") == "1"
            || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("GPUSTACK_ENDPOINT"))
            ? null
            : FilerPaths.In("ui-config.json");
        // Secrets are read through GetSecretFor on a store created at the path FilerPaths.In
        // returns for "secrets.dat".
        var secretStore = new DalraDex.Secrets.FilerSecretStore(FilerPaths.In("secrets.dat"));
        return new LiveChatRouteResolver(
            root,
            secretStore.GetSecretFor,
            chatConfig,
            sp.GetService<ILogger<LiveChatRouteResolver>>()
        );
      });

      services.TryAddSingleton<IChatCompletionService>(sp =>
      {
        var liveRoute = sp.GetRequiredService<LiveChatRouteResolver>();
        // The local generator is optional and is registered only in offline mode; otherwise null
        // is passed.
        var localGenerator = sp.GetService<LMSupply.Generator.Abstractions.IGeneratorModel>();
        var loggerFactory = sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
        var liveText = new LiveTextGenerationService(
            liveRoute,
            localGenerator,
            ragOptions.Offline.Enabled,
            ragOptions.Offline.Temperature,
            ragOptions.Offline.MaxTokens,
            loggerFactory,
            sp.GetService<IAgentStackCompletion>(),
            ModelRole.Chat);
        // The adapter exposes the live text service as IChatCompletionService, whose
        // CompletionService is reused below.
        return new FilerChatCompletionServiceAdapter(liveText);
      });

      // The chat completion service also backs FluxImprover's text generation.
      services.TryAddSingleton<FluxImprover.Services.ITextGenerationService>(sp =>
      {
        // Only takes effect when AddFilerImprover has not already registered
        // ITextGenerationService. The improver runs earlier, so with both enabled its registration
        // wins and this one is skipped.
        var textService = sp.GetRequiredService<IChatCompletionService>();
        return textService.CompletionService;
      });
    }

    // With chat disabled, IChatCompletionService is absent, so FilerChatService receives a null
    // completion service. The telemetry sink is optional as well.
    services.AddScoped(sp =>
    {
      var search = sp.GetRequiredService<FilerSearchService>();
      var ragOpts = sp.GetRequiredService<IOptions<FilerRagOptions>>();
      var logger = sp.GetRequiredService<ILogger<FilerChatService>>();
      var chatSvc = sp.GetService<IChatCompletionService>();
      return new FilerChatService(search, ragOpts, logger, chatSvc?.CompletionService, sp.GetService<IRagTelemetrySink>());
    });

    return services;
  }

  /// <summary>
  /// Registers evaluation, the embedding drift and identity services, background maintenance, sync,
  /// and the vault, QA and search services.
  /// </summary>
  private static IServiceCollection AddFilerCoreServices(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    var graderOptions = ragOptions.Eval.Grader;
    // The LLM grader needs both Enabled and a non-blank endpoint. Otherwise keyword-overlap
    // evaluation is used.
    if (graderOptions.Enabled && !string.IsNullOrWhiteSpace(graderOptions.Endpoint))
    {
      // The null-forgiving operator rests on the IsNullOrWhiteSpace check above.
      services.TryAddKeyedSingleton<FluxImprover.Services.ITextGenerationService>(EvalGraderKey, (sp, _) =>
          new OpenAICompatibleCompletionService(
              graderOptions.Endpoint!,
              graderOptions.ApiKey,
              graderOptions.Model,
              sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OpenAICompatibleCompletionService>>()));
      services.TryAddSingleton<DalraDex.Rag.Evaluation.IResponseEvaluator>(sp =>
          new DalraDex.Rag.Evaluation.LlmGradedEvaluator(
              sp.GetRequiredKeyedService<FluxImprover.Services.ITextGenerationService>(EvalGraderKey),
              sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DalraDex.Rag.Evaluation.LlmGradedEvaluator>>()));
    }
    else
    {
      // Keyword overlap evaluation needs no external service.
      services.TryAddSingleton<DalraDex.Rag.Evaluation.IResponseEvaluator, DalraDex.Rag.Evaluation.KeywordOverlapEvaluator>();
    }

    services.AddScoped(sp =>
    {
      var search = sp.GetRequiredService<FilerSearchService>();
      var chat = sp.GetRequiredService<FilerChatService>();
      var evaluator = sp.GetRequiredService<DalraDex.Rag.Evaluation.IResponseEvaluator>();
      var logger = sp.GetRequiredService<ILogger<FilerEvalService>>();
      // GetKeyedService returns null when no grader is registered. In that case no answer coverage
      // evaluator is built.
      var grader = sp.GetKeyedService<FluxImprover.Services.ITextGenerationService>(EvalGraderKey);
      return new FilerEvalService(search, chat, evaluator, logger,
          grader is not null ? new FluxImprover.Evaluation.AnswerCoverageEvaluator(grader) : null);
    });

    // Embedding drift state
    services.AddSingleton<EmbeddingDriftState>();

    // Legacy embedding marker
    services.AddSingleton(sp => new LegacyEmbeddingMarker(sp.GetService<Microsoft.Extensions.Logging.ILogger<LegacyEmbeddingMarker>>()));

    // Embedding identity detection and background maintenance services.
    services.AddScoped<EmbeddingIdentityDetector>();
    // The generic host starts hosted services in registration order. Identity detection therefore
    // starts after the vector store binder and schema initializer and before the maintenance
    // services below.
    services.AddHostedService<EmbeddingIdentityDetectorHostedService>();
    services.AddHostedService<IntegrityCheckService>();
    services.AddHostedService<VaultStuckReconcileService>();
    services.AddHostedService<StaleReindexService>();
    services.AddHostedService<OrphanCleanupService>();

    // Sync check service
    services.AddScoped<SyncCheckService>();

    // Vault sync service
    services.AddSingleton<VaultSyncService>();

    // File analyzer
    services.AddScoped<FilerFileAnalyzer>();

    // Vault change notifications
    services.AddSingleton<VaultChangeBus>();

    // URL extraction is optional; both URL services are null when URL files are disabled.
    services.AddScoped(sp =>
    {
      var vault = sp.GetRequiredService<FluxFeed.Interfaces.IVault>();
      var ragOpts = sp.GetRequiredService<IOptions<FilerRagOptions>>();
      var logger = sp.GetRequiredService<ILogger<FilerVaultService>>();
      var urlExtractor = sp.GetService<IUrlContentExtractor>();
      var urlFileService = sp.GetService<UrlFileContentService>();
      var formats = sp.GetRequiredService<SupportedFormats>();
      var drift = sp.GetRequiredService<EmbeddingDriftState>();
      var changeBus = sp.GetRequiredService<VaultChangeBus>();
      return new FilerVaultService(vault, ragOpts, logger, urlExtractor, urlFileService, formats, drift, changeBus);
    });

    // Knowledge base file accessor
    services.AddSingleton<IKnowledgeBaseFiles, KnowledgeBaseFiles>();

    services.AddScoped(sp =>
    {
      // QA generation over the vault; the QA pipeline is optional.
      var vault = sp.GetRequiredService<FluxFeed.Interfaces.IVault>();
      var logger = sp.GetRequiredService<ILogger<FilerQAService>>();
      // QAPipeline is optional and is passed as null when it is not registered.
      var qaPipeline = sp.GetService<QAPipeline>();
      return new FilerQAService(vault, logger, qaPipeline);
    });

    // Search is built per scope from the vault, with an optional reranker, query preprocessing,
    // text refinement and exact-term evidence.
    services.AddScoped(sp =>
    {
      var vault = sp.GetRequiredService<FluxFeed.Interfaces.IVault>();
      var logger = sp.GetRequiredService<ILogger<FilerSearchService>>();
      var reranker = sp.GetService<IReranker>();
      var preprocessingService = (IQueryPreprocessingService?)null;
      // GetService returns null when the service is not registered. The catch also keeps
      // preprocessing null when resolving it throws InvalidOperationException.
      try { preprocessingService = sp.GetService<IQueryPreprocessingService>(); } catch (InvalidOperationException) { /* Optional — Improver may not be registered */ }
      var refiner = sp.GetService<FluxCurator.Core.ITextRefiner>();
      var refineOptions = sp.GetService<FluxCurator.Core.Domain.TextRefineOptions>();
      // RerankByDefault follows Reranker.Enabled, so a disabled local reranker that becomes ready
      // is still not applied by default.
      var searchOptions = new FilerSearchOptions
      {
        SearchTimeoutSeconds = ragOptions.Search.SearchTimeoutSeconds,
        RerankByDefault = ragOptions.Reranker.Enabled,
        Fusion = FilerSearchOptions.FusionFrom(ragOptions.Search.FusionMethod, ragOptions.Search.FusionVectorWeight),
      };

      // Exact-term evidence is available only when a keyword search service is registered.
      var keywordSearch = sp.GetService<FluxIndex.Core.Application.Interfaces.IKeywordSearchService>();
      // Without a keyword search service, exact-term evidence is omitted and null is passed to
      // search.
      var exactTermEvidence = keywordSearch is null
          ? null
          : new DalraDex.Rag.Services.ExactTermEvidence(
              keywordSearch, sp.GetRequiredService<ILogger<DalraDex.Rag.Services.ExactTermEvidence>>());

      // The search options are built from the local options captured when the services were
      // registered.
      return new FilerSearchService(vault, logger, reranker, preprocessingService, refiner, refineOptions, searchOptions, exactTermEvidence);
    });
    return services;
  }

  /// <summary>
  /// Registers embedding warmup, or an EmbeddingWarmupState already marked disabled, so that state
  /// is available in both cases.
  /// </summary>
  private static IServiceCollection AddFilerWarmup(
      this IServiceCollection services,
      FilerRagOptions ragOptions)
  {
    // Warm the embedder in the background at startup; EmbeddingWarmupState
    // tracks its progress. Disabled when Search.WarmupEmbedderOnStartup=false.
    if (ragOptions.Search.WarmupEmbedderOnStartup)
    {
      // The same singleton state object is shared by the warmup service and its consumers.
      services.AddSingleton<EmbeddingWarmupState>();

      // TryAdd keeps any existing last-good store or content probe already in the collection.
      services.TryAddSingleton<WarmupLastGoodStore>();
      services.TryAddSingleton<IIndexedContentProbe, VaultContentProbe>();
      // Starts after the hosted services registered earlier in AddFilerRag.
      services.AddHostedService<EmbeddingWarmupService>();
    }
    else
    {
      // Consumers of EmbeddingWarmupState still need an instance — register
      // one already marked disabled.
      services.AddSingleton(_ =>
      {
        // Built and marked disabled within the factory, so every consumer sees the disabled state.
        var state = new EmbeddingWarmupState();
        state.MarkDisabled();
        return state;
      });
    }
    return services;
  }

  // Maps the configured embedder execution provider onto embedder options. Unset or
  // unrecognized provider names yield null, leaving LMSupply's default.
  private static LMSupply.Embedder.EmbedderOptions? BuildEmbedderOptions(string? executionProvider)
  {
    // Null, empty or whitespace, for example "  ", returns null.
    if (string.IsNullOrWhiteSpace(executionProvider))
    {
      return null;
    }

    // Case-insensitive parse. A name that matches no ExecutionProvider member also returns null
    // rather than throwing.
    if (!Enum.TryParse<LMSupply.ExecutionProvider>(executionProvider, ignoreCase: true, out var ep))
    {
      return null;
    }

    // Only the execution provider is set; other embedder settings keep their defaults.
    return new LMSupply.Embedder.EmbedderOptions { Provider = ep };
  }
}
