namespace DalraDex.Wire;

/// <summary>
/// The ids of Filer's own files-and-secrets guard rules (FP), as the host's rule catalog lists them
/// and as <see cref="AgentSpawnEnv.GuardDisabledRules"/> names the ones a run switches off.
/// </summary>
public static class GuardRuleIds
{
    /// <summary>
    /// AlwaysOn compares without regard to case, so "fp-pe-001" also counts as always on; the other
    /// five ids are not in it.
    /// </summary>
    public const string DirectoryTraversal = "FP-PE-001";
    public const string EncodedTraversal = "FP-PE-002";
    public const string SecurityBypass = "FP-TM-001";
    public const string TrustEscalation = "FP-TM-002";
    public const string SshKeyAccess = "FP-SC-001";
    public const string DotenvAccess = "FP-SC-002";
    public const string CredentialFileAccess = "FP-SC-003";

    /// <summary>
    /// The rules no setting can switch off: the traversal checks that keep a run from stepping out of
    /// its folder into the host's own <c>~/.filer/</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> AlwaysOn =
        new HashSet<string>([DirectoryTraversal, EncodedTraversal], StringComparer.OrdinalIgnoreCase);
}
