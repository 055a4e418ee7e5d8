/*
 * Serializable event carrying a whole handbook tree that was added to a registry grain.
 */
using Telvalor.Techno.Contracts.Handbook;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events;

[GenerateSerializer]
public record HandbookAddedEvent(string GrainName, string GrainType, HandbookNode Node) : IHandbookEvent;
