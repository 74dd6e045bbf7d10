namespace DalraDex.Mcp.Versions;

/// <summary>Keeps a version of a file before the host writes over it.</summary>
public interface IPreReplaceVersioning
{
    /// <summary>Keeps the file's current content as a version, noting the tool about to replace it.</summary>
    Task KeepAsync(string path, string tool, CancellationToken ct);
}
