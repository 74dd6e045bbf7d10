namespace DalraDex.Cli.Infrastructure;

/// <summary>The model wrote its tool call out as text, twice, so the tool never ran.</summary>
public sealed class LeakedToolCallMarkupException()
    : Exception("The model wrote its tool call as text instead of making it, so nothing was opened or changed. Try again, or choose a model that supports tool calls.");
