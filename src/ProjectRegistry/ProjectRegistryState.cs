/*
 * Orleans-serializable state holding a project's name and the registry details recorded for it.
 */
using Telvalor.Techno.Contracts.ProjectRegistry;

namespace Telvalor.Techno.ProjectRegistry;

[GenerateSerializer]
public class ProjectRegistryState
{
    [Id(0)]
    public string ProjectName { get; set; } = null!;

    [Id(1)]
    public List<GrainRegistryDetails> RegistryDetails { get; set; } = new();
}
