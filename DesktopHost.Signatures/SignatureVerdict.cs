namespace DesktopHost.Signatures;

public enum SignatureVerdict
{
    /// <summary>Signed by an allowed publisher. <see cref="SignatureCheck.IsTrusted"/>.</summary>
    Trusted,

    /// <summary>Signed, but not by an allowed publisher.</summary>
    UnexpectedPublisher,

    /// <summary>
    /// Unsigned, or no provider handles the file's format.
    /// </summary>
    NotSigned,

    /// <summary>Signed, but the signature does not verify.</summary>
    Invalid,
}
