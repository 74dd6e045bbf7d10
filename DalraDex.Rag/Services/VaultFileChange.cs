/*
 * Holds one vault file's path and its change type as an immutable value.
 */
namespace DalraDex.Rag.Services;
public sealed record VaultFileChange(string Path, string ChangeType);
