using System.Text.Json;

namespace MsbtSharp;

/// <summary>
/// The tag definitions, read from a JSON array, found by (group, type) or by name.
/// </summary>
public sealed class MsbtTags(IReadOnlyList<MsbtTagDefinition> definitions)
{
    public static MsbtTags Load(string json)
        => new(JsonSerializer.Deserialize<List<MsbtTagDefinition>>(json, JsonSerializerOptions.Web) ?? []);

    public MsbtTagDefinition? Find(ushort group, ushort type)
        => definitions.FirstOrDefault(d => d.Group == group && d.Type == type);

    public MsbtTagDefinition? Find(string name)
        => definitions.FirstOrDefault(d => d.Name == name);
}

public sealed class MsbtTagDefinition
{
    public string Name { get; init; } = "";
    public ushort Group { get; init; }
    public ushort Type { get; init; }
    public List<MsbtTagArgument> Arguments { get; init; } = [];
}

public sealed class MsbtTagArgument
{
    public string Name { get; init; } = "";

    /// <summary>u8, u16, s16, u32, f32, bool or str.</summary>
    public string DataType { get; init; } = "";

    /// <summary>Numbers to names; optional.</summary>
    public Dictionary<long, string>? ValueMap { get; init; }
}
