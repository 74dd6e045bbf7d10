using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UInsight;

/// <summary>
/// A JSON array whose every entry is a <typeparamref name="T"/>, read and written through the type information of
/// the options in use (<see cref="InsightJson"/>); anything else, a null entry included, is refused.
/// </summary>
internal abstract class StrictListConverter<T> : JsonConverter<IReadOnlyList<T>>
{
    private readonly JsonTokenType _entry;

    private protected StrictListConverter(JsonTokenType entry) => _entry = entry;

    public override IReadOnlyList<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"Expected an array of {typeof(T).Name}, found {reader.TokenType}.");
        }

        // Entries are read through the options' own type information, so T keeps its naming and
        // required-member rules.
        JsonTypeInfo<T> info = (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));
        List<T> list = [];
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // A null entry arrives as a Null token, not String or StartObject, so ["a", null] is
            // refused here before it can be deserialized.
            if (reader.TokenType != _entry)
            {
                throw new JsonException($"Expected {typeof(T).Name} entries only, found {reader.TokenType}.");
            }

            // Deserialize leaves the reader on the entry's last token, and the next reader.Read()
            // moves on from there. The ! holds because null tokens were refused above.
            list.Add(JsonSerializer.Deserialize(ref reader, info)!);
        }

        return list;
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<T> value, JsonSerializerOptions options)
    {
        JsonTypeInfo<T> info = (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));
        writer.WriteStartArray();
        foreach (T entry in value)
        {
            JsonSerializer.Serialize(writer, entry, info);
        }

        writer.WriteEndArray();
    }
}

/// <summary>A list of strings and nothing else.</summary>
internal sealed class StrictStringListConverter() : StrictListConverter<string>(JsonTokenType.String);

/// <summary>A list of <see cref="RefusalCode"/> objects.</summary>
internal sealed class RefusalListConverter() : StrictListConverter<RefusalCode>(JsonTokenType.StartObject);

/// <summary>A list of <see cref="ViolationCode"/> objects.</summary>
internal sealed class ViolationListConverter() : StrictListConverter<ViolationCode>(JsonTokenType.StartObject);
