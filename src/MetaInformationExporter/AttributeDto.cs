/*
 * Carries one attribute as an Orleans-serializable record: its own hash, the owning object's name,
 * the hash of the variable it belongs to, a name, a display name and an optional value.
 */
using Orleans;

namespace Telvalor.Techno.MetaInformationExporter;

[GenerateSerializer]
public class AttributeDto
{
    public AttributeDto(ulong sipHash, string objectName, ulong variableSipHash, string name, string displayName, string? value)
    {
        SipHash = sipHash;
        ObjectName = objectName;
        VariableSipHash = variableSipHash;
        Name = name;
        DisplayName = displayName;
        Value = value;
    }

    /// <summary>
    /// The Id numbers, not property names or order, identify each field in serialized data, so they
    /// must stay stable.
    /// </summary>
    [Id(0)] public string DisplayName { get; set; }
    [Id(1)] public string Name { get; set; }
    [Id(2)] public string ObjectName { get; set; }
    [Id(3)] public ulong SipHash { get; set; }
    [Id(4)] public string? Value { get; set; }
    [Id(5)] public ulong VariableSipHash { get; set; }
}
