namespace DesktopHost.Signatures;

/// <summary>
/// The outcome of <see cref="Authenticode.Verify"/>: whether an installer is
/// signed, who by, and whether the signer is one anyone trusts.
/// </summary>
/// <param name="Verdict">How the check came out.</param>
/// <param name="Subject">The signer's certificate subject, when there is one.</param>
/// <param name="StatusCode">
/// WinVerifyTrust's <c>HRESULT</c>.
/// </param>
public sealed record SignatureCheck(
    SignatureVerdict Verdict,
    string? Subject = null,
    int StatusCode = 1)
{
    /// <summary>Is the file signed, and by a publisher that is expected to sign it?</summary>
    public bool IsTrusted => Verdict == SignatureVerdict.Trusted;

    /// <summary>
    /// Invalid, and any other verdict, falls through to the default and prints the HRESULT as eight
    /// hex digits. A negative code shows as two's complement, so -1 prints FFFFFFFF.
    /// </summary>
    public override string ToString() => Verdict switch
    {
        SignatureVerdict.Trusted => $"Trusted — {Subject}",
        SignatureVerdict.UnexpectedPublisher => $"Signed by {Subject}, not one of the expected publishers",
        SignatureVerdict.NotSigned => "Not signed",
        _ => $"Not valid (0x{StatusCode:X8})",
    };
}
