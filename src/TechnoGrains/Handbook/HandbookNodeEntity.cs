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
    /// Serializer field ids, not declaration order; changing one breaks reading previously stored
    /// nodes.
    /// </summary>
    [Id(0)]
    public string Name { get; }

    [Id(2)]
    public List<HandbookNodeEntity> Children { get; } = new();
        
    [Id(1)]
    public string Value { get; set; } = null!;
}
