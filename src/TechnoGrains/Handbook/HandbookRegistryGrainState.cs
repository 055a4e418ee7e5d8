/*
 * Holds the registry's persisted state as a list of top-level handbook node trees, alongside
 * serializable records for a registry projection and an update command.
 */
using Telvalor.Techno.Contracts.Handbook;
using Telvalor.Techno.Shared;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook;

/// <summary>
/// A class defining the state of the Handbook Registry.
/// </summary>
[GenerateSerializer]
[Alias("HandbookRegistryGrainState")]
public class HandbookRegistryGrainState : AbstractGrainState
{
    [Id(0)]
    public List<HandbookNodeEntity> Handbooks { get; set; } = new List<HandbookNodeEntity>();
}

/// <summary>
/// Both records carry contract HandbookNode lists, not the stored entity type.
/// </summary>
[GenerateSerializer]
public record HandbookRegistryProjection(string Name,
    string DisplayName,
    string Description,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    List<HandbookNode> Handbooks);

[GenerateSerializer]
public record UpdateHandbookRegistryCommandModel(List<HandbookNode> handbooks);
