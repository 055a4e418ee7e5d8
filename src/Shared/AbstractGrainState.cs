namespace Telvalor.Techno.Shared;

/// <summary>
/// What every stored object, template and registry has: a name, a display name, a description and
/// when it was created and last updated.
/// </summary>
[GenerateSerializer]
public abstract class AbstractGrainState
{
    [Id(0)] public string Name { get; set; } = string.Empty;
    [Id(1)] public string DisplayName { get; set; } = string.Empty;
    [Id(2)] public string Description { get; set; } = string.Empty;
    [Id(3)] public DateTime CreatedUtc { get; set; }
    [Id(4)] public DateTime UpdatedUtc { get; set; }
}
