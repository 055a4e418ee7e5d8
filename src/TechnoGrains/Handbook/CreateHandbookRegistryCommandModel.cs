using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook;

/// <summary>
/// Create a new Handbook Registry within the store.
/// </summary>
[GenerateSerializer]
[Alias(nameof(CreateHandbookRegistryCommandModel))]
public record CreateHandbookRegistryCommandModel;
