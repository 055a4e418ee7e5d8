/*
 * Serializable Orleans event holding a handbook registry's display name, description and UTC
 * creation time, keyed by grain name and type.
 */
using System;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events
{
    [GenerateSerializer]
    public record HandbookRegistryCreatedEvent(
        string GrainName, 
        string GrainType, 
        string DisplayName,
        string Description,
        DateTime CreatedUtc
    ) : IHandbookEvent;
}
