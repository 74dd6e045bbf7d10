/*
 * Presents the generator-model interface for whatever model the manager holds at the moment each
 * member runs. Gated members first resolve that model, failing when none is loaded. They then take
 * one handle from the gate and keep it until the inner call or stream finishes. Streaming members
 * wrap the model's enumerator by hand so that the handle lasts until the last yielded item.
 * Descriptive properties read the current model without the gate and return neutral values when
 * nothing is loaded.
 */
using System.Runtime.CompilerServices;
using LMSupply;
using LMSupply.Generator.Abstractions;
using LMSupply.Generator.Models;

namespace DalraDex.Rag.Services;

/// <summary>
/// Thin delegator IGeneratorModel over the pool's current model. Consumers that
/// capture an IGeneratorModel at DI time would otherwise hold an instance that
/// goes stale when the pool swaps models. Every member resolves the CURRENT
/// pooled model at call time, and generation is brokered through
/// LocalInferenceGate so these calls never touch the pool directly.
/// Never disposes the shared pool.
/// </summary>
public sealed class LocalModelProxy : IGeneratorModel
{
    /// <summary>
    /// Source of CurrentModel. Every member reads it again instead of caching a model, so a swap in
    /// the pool is seen by the next call.
    /// </summary>
    private readonly LocalModelManager _manager;
    /// <summary>
    /// Each gated member holds exactly one handle from this gate for its whole run. The using
    /// declaration releases it when the method or iterator ends.
    /// </summary>
    private readonly LocalInferenceGate _gate;

    public LocalModelProxy(LocalModelManager manager, LocalInferenceGate gate)
    {
        _manager = manager;
        _gate = gate;
    }

    /// <summary>
    /// Returns "none" instead of throwing when no model is loaded, so it can be read at any time.
    /// </summary>
    public string ModelId => ((ITextGenerator?)_manager.CurrentModel)?.ModelId ?? "none";

    /// <summary>
    /// Shared guard for gated members. It throws InvalidOperationException before any gate handle
    /// is requested, so a call with no loaded model fails at once instead of waiting in the gate.
    /// </summary>
    private IGeneratorModel RequireModel()
        => _manager.CurrentModel ?? throw new InvalidOperationException("No local model loaded. Select and warm up a model first.");

    /// <summary>
    /// As an async iterator, none of this body runs until the caller's first MoveNextAsync; only
    /// then is the model resolved and the gate entered. The handle stays held across every yield
    /// until the stream ends or the caller disposes its enumerator.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateAsync(string prompt, GenerationOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        // The cancellation token is handed to the generate call itself, and the inner enumerator
        // is requested with the default token.
        var e = ((ITextGenerator)model).GenerateAsync(prompt, options, cancellationToken).GetAsyncEnumerator(default);
        try
        {
            while (await e.MoveNextAsync().ConfigureAwait(false))
                yield return e.Current;
        }
        finally
        {
            // Runs on normal completion, on an exception and on early disposal by the caller.
            // Because the handle was declared before the try, the inner enumerator is disposed
            // before the handle is released.
            await e.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task<string> GenerateCompleteAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        // Awaiting here, instead of returning the inner task, keeps the handle held until the
        // model has produced its result.
        return await ((ITextGenerator)model).GenerateCompleteAsync(prompt, options, cancellationToken);
    }

    public async Task<GenerationResult> GenerateCompleteResultAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await ((ITextGenerator)model).GenerateCompleteResultAsync(prompt, options, cancellationToken);
    }

    /// <summary>
    /// Unlike the other gated members, this returns quietly when no model is loaded instead of
    /// throwing.
    /// </summary>
    public async Task WarmupAsync(CancellationToken cancellationToken = default)
    {
        var model = _manager.CurrentModel;
        if (model is null) return;
        using var handle = await _gate.AcquireAsync(cancellationToken);
        await ((ITextGenerator)model).WarmupAsync(cancellationToken);
    }

    public async Task<string> GenerateChatCompleteAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await ((ITextGenerator)model).GenerateChatCompleteAsync(messages, options, cancellationToken);
    }

    public async Task<GenerationResult> GenerateChatCompleteResultAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await ((ITextGenerator)model).GenerateChatCompleteResultAsync(messages, options, cancellationToken);
    }

    /// <summary>
    /// Same lazy, gate-held streaming pattern as GenerateAsync, applied to chat messages.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateChatAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        var e = ((ITextGenerator)model).GenerateChatAsync(messages, options, cancellationToken).GetAsyncEnumerator(default);
        try
        {
            while (await e.MoveNextAsync().ConfigureAwait(false))
                yield return e.Current;
        }
        finally
        {
            await e.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task<ChatCompletionResult> GenerateChatWithToolsAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await ((ITextGenerator)model).GenerateChatWithToolsAsync(messages, options, cancellationToken);
    }

    /// <summary>
    /// Streams chat chunks with the same deferred model lookup and gate handling as GenerateAsync.
    /// </summary>
    public async IAsyncEnumerable<ChatStreamChunk> GenerateChatStreamAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        var e = ((ITextGenerator)model).GenerateChatStreamAsync(messages, options, cancellationToken).GetAsyncEnumerator(default);
        try
        {
            while (await e.MoveNextAsync().ConfigureAwait(false))
                yield return e.Current;
        }
        finally
        {
            await e.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Streams text chunks with the same deferred model lookup and gate handling as GenerateAsync.
    /// </summary>
    public async IAsyncEnumerable<TextStreamChunk> GenerateStreamAsync(string prompt, GenerationOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        var e = ((ITextGenerator)model).GenerateStreamAsync(prompt, options, cancellationToken).GetAsyncEnumerator(default);
        try
        {
            while (await e.MoveNextAsync().ConfigureAwait(false))
                yield return e.Current;
        }
        finally
        {
            await e.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Properties skip the gate and read the current model directly. With no model they report 0
    /// here, and false, an empty list, the enum default or null below.
    /// </summary>
    public int MaxContextLength => _manager.CurrentModel?.MaxContextLength ?? 0;

    /// <summary>
    /// The only property that throws when no model is loaded, using the same message as
    /// RequireModel.
    /// </summary>
    public IChatFormatter ChatFormatter => _manager.CurrentModel?.ChatFormatter
        ?? throw new InvalidOperationException("No local model loaded. Select and warm up a model first.");

    public bool IsGpuActive => _manager.CurrentModel?.IsGpuActive ?? false;

    public IReadOnlyList<string> ActiveProviders => _manager.CurrentModel?.ActiveProviders ?? [];

    public ExecutionProvider RequestedProvider => _manager.CurrentModel?.RequestedProvider ?? default;

    public long? EstimatedMemoryBytes => _manager.CurrentModel?.EstimatedMemoryBytes;

    /// <summary>
    /// Returns the default GeneratorModelInfo when no model is loaded.
    /// </summary>
    public GeneratorModelInfo GetModelInfo() => _manager.CurrentModel?.GetModelInfo() ?? default;

    /// <summary>
    /// Token counting and tokenizing go through the gate like generation, so they wait behind any
    /// running completion or open stream.
    /// </summary>
    public async Task<int> CountTokensAsync(string text, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await model.CountTokensAsync(text, cancellationToken);
    }

    public async Task<int> CountTokensAsync(IEnumerable<ChatMessage> messages, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await model.CountTokensAsync(messages, cancellationToken);
    }

    public async Task<int> CountTokensAsync(IEnumerable<ChatMessage> messages, GenerationOptions options, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await model.CountTokensAsync(messages, options, cancellationToken);
    }

    public async Task<IReadOnlyList<int>> TokenizeAsync(string text, CancellationToken cancellationToken = default)
    {
        var model = RequireModel();
        using var handle = await _gate.AcquireAsync(cancellationToken);
        return await model.TokenizeAsync(text, cancellationToken);
    }

    /// <summary>
    /// Completes without releasing anything. The proxy holds only references to the manager and the
    /// gate.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
