/*
 * Serializable Orleans event naming a handbook node by NodeName within a handbook and grain.
 */
namespace Telvalor.Techno.TechnoGrains.Handbook.Events;

[GenerateSerializer]
public record HandbookNodeDeletedEvent(
    string GrainName,
    string GrainType,
    string HandbookName,
    string NodeName) : IHandbookEvent;
