// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
namespace FastFind.Interfaces;

public enum PlatformType
{
    Unknown,
    Windows,
    Linux,
    macOS,
}
