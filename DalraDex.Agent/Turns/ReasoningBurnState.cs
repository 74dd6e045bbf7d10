using Microsoft.Extensions.AI;

namespace DalraDex.Agent.Turns;

/// <summary>
/// Per-call record, carried in a call's <see cref="ChatOptions"/> under <see cref="Key"/>, of whether a response
/// finished on reasoning alone, and with which finish reason.
/// </summary>
public sealed class ReasoningBurnState
{
    /// <summary>The <see cref="ChatOptions.AdditionalProperties"/> key the instance is stored under.</summary>
    public const string Key = "filer.turn.reasoningBurn";

    /// <summary>Attaches one instance to <paramref name="options"/> (cloned — nothing above this call shares the instance).</summary>
    public static ChatOptions Attach(ChatOptions? options)
    {
        // Cloning leaves the caller's options as they were. With null options, the new ChatOptions
        // carries only this state.
        var copy = options?.Clone() ?? new ChatOptions();
        copy.AdditionalProperties ??= new();
        // The indexer replaces any instance already stored under Key, so each Attach starts a
        // fresh record that is not burned.
        copy.AdditionalProperties[Key] = new ReasoningBurnState();
        return copy;
    }

    /// <summary>The instance <paramref name="options"/> carries, if one was attached.</summary>
    public static ReasoningBurnState? TryGet(ChatOptions? options)
        => options?.AdditionalProperties is { } properties
           && properties.TryGetValue(Key, out var value)
           && value is ReasoningBurnState state ? state : null;

    /// <summary>True once a response finished on reasoning alone.</summary>
    public bool Burned { get; private set; }

    /// <summary>
    /// The finish the FIRST burn showed, recorded once in <see cref="MarkBurned"/>.
    /// A later burn keeps the first record.
    /// </summary>
    public string? FinishReason { get; private set; }

    /// <summary>Marks the turn burned, keeping the first finish reason recorded.</summary>
    public void MarkBurned(string? finishReason)
    {
        // This check must run before Burned is set. Swapping the two lines would overwrite
        // FinishReason on every burn. A null first reason stays null even if a later burn brings
        // one.
        if (!Burned) FinishReason = finishReason;
        Burned = true;
    }
}
