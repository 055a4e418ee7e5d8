/*
 * A tree node with a name, a string value and child nodes, serializable both by Orleans through
 * its field ids and by Newtonsoft JSON.
 */
using Newtonsoft.Json;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook;

/// <summary>
/// An entity describing a Handbook Node
/// </summary>
[GenerateSerializer]
[Alias(nameof(HandbookNodeEntity))]
public class HandbookNodeEntity
{
    public HandbookNodeEntity(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Newtonsoft picks this constructor when deserializing, so the given children list replaces
    /// the empty default list.
    /// </summary>
    [JsonConstructor]
    public HandbookNodeEntity(string name, string value, List<HandbookNodeEntity> children)
    {
        this.Name = name;
        this.Value = value;
        this.Children = children;
    }

    public HandbookNodeEntity(string name, string value)
    {
        this.Name = name;
        this.Value = value;
    }

    [Id(0)]
    public string Name { get; }

    [Id(2)]
    public List<HandbookNodeEntity> Children { get; } = new();
        
    [Id(1)]
    public string Value { get; set; } = null!;
}
