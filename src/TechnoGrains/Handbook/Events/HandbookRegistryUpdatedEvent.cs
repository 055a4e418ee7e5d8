/*
 * Serializable Orleans event with the same fields as the registry-created event, CreatedUtc
 * included, under its own updated-event type.
 */
using System;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events
{
    [GenerateSerializer]
    public record HandbookRegistryUpdatedEvent(
        string GrainName, 
        string GrainType, 
        string DisplayName,
        string Description,
        DateTime CreatedUtc
    ) : IHandbookEvent;
}
