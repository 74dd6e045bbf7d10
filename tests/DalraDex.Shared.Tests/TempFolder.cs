/*
 * A disposable temp folder for the shared tests, with a helper that writes files at relative
 * paths.
 */
namespace DalraDex.Shared.Tests;

/// <summary>A fresh folder under the system temp directory, deleted on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps parallel tests apart; the folder exists as soon as the instance is
    /// built.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalradex-shared-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Missing parent folders are created first, so nested paths such as sub/b.txt work.
    /// </summary>
    public string Write(string relative, string text = "x")
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
