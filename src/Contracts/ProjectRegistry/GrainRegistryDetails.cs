namespace Telvalor.Techno.Contracts.ProjectRegistry;

/// <summary>
/// A registered object or template: GrainType is the grain class's full name, InterfaceType the
/// grain interface it was registered with.
/// </summary>
[GenerateSerializer]
public record GrainRegistryDetails(string GrainName, string DisplayName, string GrainType, Type InterfaceType);
