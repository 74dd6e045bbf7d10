namespace UInsight
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::UInsight.Codes))]
    internal sealed partial class InsightJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
