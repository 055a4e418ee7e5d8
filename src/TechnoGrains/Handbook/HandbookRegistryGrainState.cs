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
    /// <summary>
    /// Starts null rather than empty; assign before reading or adding handbooks.
    /// </summary>
    [Id(0)]
    public List<HandbookNodeEntity> Handbooks { get; set; } = null!;
}
