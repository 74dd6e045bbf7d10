using System.Text.Json;
using UInsight.Interop;

namespace UInsight;

/// <summary>
/// Typed broad category for a native status code.
/// </summary>
public enum InsightErrorCategory
{
    /// <summary>
    /// Invalid input value or argument.
    /// </summary>
    InvalidInput,

    /// <summary>
    /// Native parser failure.
    /// </summary>
    ParseFailed,

    /// <summary>
    /// Native analysis failure.
    /// </summary>
    AnalysisFailed,

    /// <summary>
    /// Not enough data for the operation.
    /// </summary>
    InsufficientData,

    /// <summary>
    /// A parameter is outside its valid range.
    /// </summary>
    InvalidParameter,

    /// <summary>
    /// The input data is degenerate for the operation.
    /// </summary>
    DegenerateData,

    /// <summary>
    /// A computation failed.
    /// </summary>
    ComputationFailed,

    /// <summary>
    /// Unknown or future native error.
    /// </summary>
    Unknown
}

/// <summary>
/// Exception thrown by native operations that fail.
/// </summary>
public class InsightException : Exception
{
    /// <summary>
    /// Gets the original native status code when available.
    /// </summary>
    public int Status { get; }

    /// <summary>
    /// Gets the stable upstream-assigned error code when the upstream error body carried <c>code</c>.
    /// </summary>
    public string? ErrorCode { get; }

    /// <summary>
    /// Gets the name of the offending parameter when the upstream error body carried details.
    /// </summary>
    public string? Parameter { get; }

    /// <summary>
    /// Gets the offending element index when the upstream error body carried details.
    /// </summary>
    public int? Index { get; }

    /// <summary>
    /// Gets the structured <c>details</c> object from the upstream error body, or null when absent.
    /// </summary>
    public JsonElement? Details { get; }

    /// <summary>
    /// Gets the broad typed category for this exception.
    /// </summary>
    public InsightErrorCategory Category => Status switch
    {
        -2 => InsightErrorCategory.InvalidInput,
        -3 => InsightErrorCategory.ParseFailed,
        -4 => InsightErrorCategory.AnalysisFailed,
        -5 => InsightErrorCategory.InsufficientData,
        -6 => InsightErrorCategory.InvalidParameter,
        -7 => InsightErrorCategory.DegenerateData,
        -8 => InsightErrorCategory.ComputationFailed,
        _ => InsightErrorCategory.Unknown
    };

    /// <summary>
    /// Initializes a new instance from an explicit status and message.
    /// </summary>
    public InsightException(int status, string message) : base(message)
    {
        // The status is kept raw. Category maps only -2 to -8, and every other status gives
        // Unknown.
        Status = status;
    }

    /// <summary>
    /// Initializes a new instance with an inner exception.
    /// </summary>
    public InsightException(int status, string message, Exception innerException) : base(message, innerException)
    {
        Status = status;
    }

    /// <summary>
    /// Builds an exception for a native status code.
    /// </summary>
    /// <param name="parameter">The parameter name from the native context out.</param>
    /// <param name="body">The native JSON error envelope, when available. Its <c>code</c>, <c>parameter</c> and <c>index</c> populate the matching properties.</param>
    internal static InsightException FromCode(int status, string? nativeError, string? parameter = null, string? body = null)
    {
        // A native error message, when given, replaces the library's stock message for the status.
        string message = nativeError ?? NativeLibrary.GetErrorMessage(status);
        string? errorCode = null;
        JsonElement? details = null;
        int? index = null;

        // Without a body, the exception carries only the status, the message and the parameter
        // argument.
        if (body is not null)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                JsonElement root = document.RootElement;
                // code is taken only when it is a JSON string. A number or null leaves ErrorCode
                // null.
                if (root.TryGetProperty("code", out JsonElement code) && code.ValueKind == JsonValueKind.String)
                {
                    errorCode = code.GetString();
                }

                if (root.TryGetProperty("details", out JsonElement detailsElement))
                {
                    // The clone keeps details readable after the document is disposed at the end
                    // of the using block.
                    details = detailsElement.Clone();
                }

                // An explicit parameter argument wins. Otherwise details.parameter is used, then a
                // top-level parameter, for example {"parameter":"k"}.
                parameter ??= ParameterIn(details) ?? ParameterIn(root);
                // details.index is preferred over a top-level index. An index that is fractional
                // or outside the int range gives null.
                index = IndexIn(details) ?? IndexIn(root);
            }
            catch (JsonException)
            {
                // Not a JSON error envelope; carry the native status and message unchanged.
            }
        }

        return new InsightException(status, message, parameter, errorCode, details, index);
    }

    private InsightException(int status, string message, string? parameter, string? errorCode, JsonElement? details, int? index)
        : base(message)
    {
        Status = status;
        ErrorCode = errorCode;
        Details = details;
        Parameter = parameter;
        Index = index;
    }

    private static string? ParameterIn(JsonElement? details)
    {
        // details that are absent or not an object, such as an array or a JSON null, give null.
        if (details is { ValueKind: JsonValueKind.Object } d
            && d.TryGetProperty("parameter", out JsonElement parameter)
            && parameter.ValueKind == JsonValueKind.String)
        {
            return parameter.GetString();
        }

        return null;
    }

    private static int? IndexIn(JsonElement? details)
    {
        // TryGetInt32 rejects 1.5 and values beyond the int range, so those give null rather than
        // throwing.
        if (details is { ValueKind: JsonValueKind.Object } d
            && d.TryGetProperty("index", out JsonElement index)
            && index.ValueKind == JsonValueKind.Number
            && index.TryGetInt32(out int value))
        {
            return value;
        }

        return null;
    }
}
