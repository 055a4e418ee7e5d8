using Orleans;
using Telvalor.Techno.Contracts.Handbook;

namespace Telvalor.Techno.TechnoGrains.Handbook;

/// <summary>
/// Has no members, yet is marked so Orleans can serialize it.
/// </summary>
[GenerateSerializer]
public record CreateHandbookRegistryCommandModel
{
}
