using System.Text.Json;
using System.Text.Json.Serialization;

namespace Filer.Launcher.Models;

// AOT/trim-safe serializer context for the launcher's named-pipe protocol.
// Generated source emits direct property accessors instead of reflecting at
// runtime.
[JsonSerializable(typeof(PipeRequest))]
[JsonSerializable(typeof(PipeResponse))]
[JsonSerializable(typeof(PipeEvent))]
[JsonSerializable(typeof(UpdateInfo))]
[JsonSerializable(typeof(RollbackInfo))]
public partial class PipeJsonContext : JsonSerializerContext
{
}
