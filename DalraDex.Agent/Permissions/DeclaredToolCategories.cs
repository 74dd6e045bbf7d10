using System.Collections.Concurrent;

namespace DalraDex.Agent.Permissions;

/// <summary>
/// Categories the host declares for tools the compiled category table does not know.
///
/// A tool the table already covers keeps its table category: a declaration for it is
/// ignored. Declaring a null category removes an earlier declaration.
/// </summary>
public sealed class DeclaredToolCategories
{
    /// <summary>
    /// Keys ignore case, as the compiled table's do, so "writefile" and "WriteFile" name one tool.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _categories = new(StringComparer.OrdinalIgnoreCase);

    public void Register(string toolName, string category)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);

        // The compiled table wins: a declaration for a name it lists is dropped, and so is a null
        // removal.
        if (ToolActionCategories.Map.ContainsKey(toolName))
        {
            return;
        }

        // A null category removes the declaration, even though the parameter is declared
        // non-nullable.
        if (category is null)
        {
            _categories.TryRemove(toolName, out _);
            return;
        }

        _categories[toolName] = category;
    }

    public bool TryGet(string toolName, out string category) => _categories.TryGetValue(toolName, out category!);

    /// <summary>
    /// Distinct ignoring case, since several tools may declare the same category.
    /// </summary>
    public IEnumerable<string> Categories => _categories.Values.Distinct(StringComparer.OrdinalIgnoreCase);
}
