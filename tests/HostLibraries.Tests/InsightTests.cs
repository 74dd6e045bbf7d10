/*
 * These tests check that the Codes type of the JSON context round-trips a codes document exactly
 * and refuses a field list containing a non-string entry. They also check that
 * InsightException.FromCode reads the code, parameter and index from the error body, whether they
 * are flat or nested under details.
 */
using System.Text.Json;
using UInsight;

namespace HostLibraries.Tests;

public sealed class InsightTests
{
    [Fact]
    public void A_codes_document_reads_and_writes_back_through_the_insight_context()
    {
        const string json = """{"refusals":[{"code":"R1","fields":["series"]}],"violations":[{"code":"V1","fields":["period","series"],"checkers":["stl"]}]}""";

        var codes = JsonSerializer.Deserialize(json, InsightJson.Default.Codes)!;

        Assert.Equal(["series"], codes.Refusals.Single().Fields);
        Assert.Equal(["stl"], codes.Violations.Single().Checkers);
        // Equality with the input requires the same property order and compact output with no
        // extra members.
        Assert.Equal(json, JsonSerializer.Serialize(codes, InsightJson.Default.Codes));
    }

    [Fact]
    public void A_field_list_with_a_non_string_entry_is_refused()
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize("""{"refusals":[{"code":"R1","fields":["series",3]}],"violations":[]}""", InsightJson.Default.Codes));
    }

    [Fact]
    public void An_insight_error_takes_its_code_parameter_and_index_from_the_error_body()
    {
        var error = InsightException.FromCode(-6, "bandwidth out of range", body: """{"code":"E_PARAM_RANGE","parameter":"bandwidth","index":4}""");

        Assert.Equal(("E_PARAM_RANGE", "bandwidth", 4), (error.ErrorCode, error.Parameter, error.Index));
        Assert.Equal(InsightErrorCategory.InvalidParameter, error.Category);

        // The nested form also exposes details as an object, while the flat form leaves Details
        // null.
        var nested = InsightException.FromCode(-6, "bandwidth out of range", body: """{"code":"E_PARAM_RANGE","details":{"parameter":"bandwidth","index":4}}""");
        Assert.Equal(("bandwidth", 4, JsonValueKind.Object), (nested.Parameter, nested.Index, nested.Details?.ValueKind));
        Assert.Null(error.Details);
    }
}
