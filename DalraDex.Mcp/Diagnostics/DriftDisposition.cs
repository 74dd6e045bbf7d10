/*
 * Four drift dispositions; None is zero, so an unset value reads as None.
 */
namespace DalraDex.Mcp.Diagnostics;

public enum DriftDisposition
{
    None,
    Recoverable,
    Fatal,
    Misconfigured,
}
