namespace Undoc;

using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

/// <summary>
/// Source-generated JSON context for AOT-safe JSON serialization.
/// This class provides type information for serializing/deserializing
/// the types used in JS interop without using reflection.
/// </summary>
[JsonSerializable(typeof(RenderOptionsJson))]
[JsonSerializable(typeof(RenderOptionsPayload))]
[JsonSerializable(typeof(RenderInfoPayload))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(TableText[]))]
internal sealed partial class UndocJsonContext : JsonSerializerContext;
