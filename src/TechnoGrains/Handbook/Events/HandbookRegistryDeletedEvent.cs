/*
 * Serializable Orleans event carrying only the grain name and type of a handbook registry.
 */
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events;

[GenerateSerializer]
public record HandbookRegistryDeletedEvent(
    string GrainName,
    string GrainType) : IHandbookEvent;
