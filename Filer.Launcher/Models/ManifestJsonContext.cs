using System.Text.Json;
using System.Text.Json.Serialization;

namespace Filer.Launcher.Models;

[JsonSerializable(typeof(Filer.Launcher.Models.UpdateManifest))]
internal partial class ManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
