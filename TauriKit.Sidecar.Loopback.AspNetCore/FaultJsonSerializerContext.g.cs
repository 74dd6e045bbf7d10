namespace TauriKit.Sidecar.Loopback
{
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(JsonSerializerDefaults.Web)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TauriKit.Sidecar.Loopback.FaultProblem))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TauriKit.Sidecar.Loopback.StatusProblem))]
    internal sealed partial class FaultJson : JsonSerializerContext
    {
    }
}
