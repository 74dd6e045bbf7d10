using IronHive.Agent.Context;

namespace DalraDex.Agent.Options;

/// <summary>
/// Context-management settings for a session: observation masking, tool-result compaction, the
/// chat-history reducer window and tool-schema compression. A null budget adapts to the resolved
/// model.
/// </summary>
public sealed class FilerContextOptions
{
    public const string SectionName = "FilerContext";

    /// <summary>
    /// Assumed window for a provider/model the catalog cannot identify (free-form
    /// model ids on self-hosted endpoints, models released after the catalog).
    /// </summary>
    public const int UnknownWindowMaskingTokens = 16_000;

    /// <summary>
    /// Tokens of tool output protected from masking. Null → adaptive to the window.
    /// Operators can pin an explicit budget here.
    /// </summary>
    public int? ObservationMaskingProtectedTokens { get; set; }

    /// <summary>
    /// Opt-in: anchored iterative compaction — structured section summaries that
    /// UPDATE across compactions instead of regenerating every time.
    /// </summary>
    public bool UseAnchoredCompaction { get; set; }

    public bool EnableObservationMasking { get; set; } = true;

    /// <summary>
    /// Most recent turns whose tool output is kept unmasked.
    /// </summary>
    public int ObservationMaskingProtectedTurns { get; set; } = 3;

    public bool EnableToolResultCompaction { get; set; } = true;

    /// <summary>
    /// Measured in characters, unlike the token budgets in these options.
    /// </summary>
    public int MaxToolResultChars { get; set; } = 30_000;

    /// <summary>
    /// Window size for the session's chat-history reducer. Null → adaptive to the
    /// resolved model. Operators can pin a fixed value in filer-agent.yaml.
    /// </summary>
    public int? MaxContextTokens { get; set; }

    /// <summary>
    /// Opt-in: size the chat-history reducer in real tokens instead of the legacy
    /// char-count sizing. Off by default.
    /// </summary>
    public bool UseTokenBasedCompaction { get; set; }

    /// <summary>
    /// How hard the session compresses tool-declaration schemas before sending them
    /// to the model. Independent of auto-compaction: set to
    /// <see cref="ToolSchemaCompressionLevel.None"/> to disable.
    /// <see cref="ToolSchemaCompressionLevel.Conservative"/> is the default.
    /// </summary>
    public ToolSchemaCompressionLevel ToolSchemaCompression { get; set; } = ToolSchemaCompressionLevel.Conservative;
}
