/*
 * Serializable event naming a handbook that was removed from a registry grain.
 */
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events;

[GenerateSerializer]
public record HandbookDeletedEvent(string GrainName, string GrainType, string HandbookName) : IHandbookEvent;
