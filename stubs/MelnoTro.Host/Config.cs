// A small replacement of the MelnoTro.Host package, which no registry here serves.
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MelnoTro.Host.Config;

public class ProviderSlot
{
    public string? Endpoint { get; set; }
    public string? Model { get; set; }
    public string? ApiKey { get; set; }
    public bool Enabled { get; set; }

    /// <summary>A key-based slot is configured by its key; an endpoint-based one by being enabled with an endpoint.</summary>
    [YamlIgnore]
    public virtual bool IsConfigured => !string.IsNullOrEmpty(ApiKey) || Enabled && !string.IsNullOrEmpty(Endpoint);
}

public sealed class GpuStackConfig : ProviderSlot;

public sealed class LMSupplyConfig
{
    public bool Enabled { get; set; }
    public string? GeneratorModel { get; set; }
}

public sealed class IronHiveConfig
{
    public GpuStackConfig GpuStack { get; set; } = new();
    public ProviderSlot OpenAI { get; set; } = new();
    public ProviderSlot Anthropic { get; set; } = new();
    public ProviderSlot GoogleAI { get; set; } = new();
    public ProviderSlot Xai { get; set; } = new();
    public ProviderSlot Ollama { get; set; } = new();
    public ProviderSlot LMStudio { get; set; } = new();
    public LMSupplyConfig LMSupply { get; set; } = new();
}

/// <summary>The provider config: the global YAML file, then a project file under <c>basePath</c> over it. Keys are never written.</summary>
public sealed class ConfigurationManager(string? basePath, string globalPath, string? projectFileName = null)
{
    private static readonly IDeserializer Reader = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

    private static readonly ISerializer Writer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).Build();

    public IronHiveConfig Load()
    {
        var config = File.Exists(globalPath) ? Reader.Deserialize<IronHiveConfig?>(File.ReadAllText(globalPath)) ?? new() : new IronHiveConfig();
        var project = basePath is null ? null : Path.Combine(basePath, projectFileName ?? "ironhive.yaml");
        if (project is not null && File.Exists(project) && !string.Equals(Path.GetFullPath(project), Path.GetFullPath(globalPath), StringComparison.Ordinal))
            config = Reader.Deserialize<IronHiveConfig?>(File.ReadAllText(project)) ?? config;
        return config;
    }

    public void SaveGlobal(IronHiveConfig config)
    {
        var copy = Reader.Deserialize<IronHiveConfig>(Writer.Serialize(config));
        foreach (var slot in new ProviderSlot[] { copy.GpuStack, copy.OpenAI, copy.Anthropic, copy.GoogleAI, copy.Xai, copy.Ollama, copy.LMStudio })
            slot.ApiKey = null;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(globalPath))!);
        var temp = globalPath + ".tmp";
        File.WriteAllText(temp, Writer.Serialize(copy));
        File.Move(temp, globalPath, overwrite: true);
    }
}

/// <summary>Carries the provider settings of the old settings.json into the YAML config once.</summary>
public static class ConfigMigrator
{
    public static void MigrateIfNeeded(string globalPath, string basePath, string settingsJson)
    {
        if (File.Exists(globalPath) || !File.Exists(settingsJson))
            return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settingsJson));
            var config = new IronHiveConfig();
            if (doc.RootElement.TryGetProperty("openai", out var openai) && openai.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                config.OpenAI.Endpoint = openai.TryGetProperty("endpoint", out var e) ? e.GetString() : null;
                config.OpenAI.Model = openai.TryGetProperty("model", out var m) ? m.GetString() : null;
            }
            new ConfigurationManager(basePath, globalPath).SaveGlobal(config);
        }
        catch (System.Text.Json.JsonException)
        {
        }
    }
}
