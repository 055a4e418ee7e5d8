/*
 * Orleans-serializable event that carries a grain's name and type with its updated handbook node.
 */
using Telvalor.Techno.Contracts.Events;
using Telvalor.Techno.Contracts.Handbook;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events;

[GenerateSerializer]
public record HandbookUpdatedEvent(
    string GrainName,
    string GrainType,
    HandbookNode Handbook) : IHandbookEvent;
