namespace Filer.Launcher.Models
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Filer.Launcher.Models.ComponentState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Filer.Launcher.Models.ComponentVersion))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Filer.Launcher.Models.UpdateProbation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Filer.Launcher.Models.ProbationComponent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Filer.Launcher.Models.VersionSet))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Filer.Launcher.Models.RollbackRecord))]
    internal partial class StateJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
