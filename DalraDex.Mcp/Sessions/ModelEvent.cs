/*
 * Declares two extra server event records and a JSON type-info resolver that registers them,
 * together with the reference and title events, as polymorphic subtypes of ServerEvent. Each
 * subtype gets its own discriminator string, so these events serialize and deserialize alongside
 * the protocol's existing event types.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MelnoTro.Host.Protocol;

namespace DalraDex.Mcp.Sessions;

public record ModelEvent(string Provider, string ModelId) : ServerEvent;

public record LocalModelWaitEvent(bool Waiting) : ServerEvent;

public static class FilerServerEventResolver
{
    public static readonly IJsonTypeInfoResolver Instance = new DefaultJsonTypeInfoResolver
    {
        Modifiers = { AddFilerDerivedTypes }
    };

    private static readonly (Type Type, string Discriminator)[] FilerDerivedTypes =
    [
        (typeof(ReferenceEvent), "reference"),
        (typeof(TitleEvent), "title"),
        (typeof(ModelEvent), "model"),
        (typeof(LocalModelWaitEvent), "local_wait"),
    ];

    internal static void AddFilerDerivedTypes(JsonTypeInfo typeInfo)
    {
        // Only the ServerEvent base with polymorphism already configured is modified; every other
        // type passes through unchanged.
        if (typeInfo.Type != typeof(ServerEvent) || typeInfo.PolymorphismOptions is null) return;

        var registered = new HashSet<Type>(typeInfo.PolymorphismOptions.DerivedTypes.Select(d => d.DerivedType));
        foreach (var (type, discriminator) in FilerDerivedTypes)
        {
            // A type the base already declares keeps its existing discriminator and is not added a
            // second time.
            if (!registered.Add(type)) continue;
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(type, discriminator));
        }
    }
}
