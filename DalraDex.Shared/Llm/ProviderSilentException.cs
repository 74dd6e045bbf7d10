namespace DalraDex.Llm;

/// <summary>A provider sent nothing at all within the budget for its first streamed event.</summary>
public sealed class ProviderSilentException(string provider, TimeSpan budget)
    : Exception($"The model provider '{provider}' sent nothing within {budget.TotalSeconds:0} seconds.");
