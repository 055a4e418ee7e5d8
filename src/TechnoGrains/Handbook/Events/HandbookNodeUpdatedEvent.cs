/*
 * Serializable Orleans event carrying a handbook node's name and its replacement value, alongside
 * grain name and type.
 */
namespace Telvalor.Techno.TechnoGrains.Handbook.Events
{
    [GenerateSerializer]
    public record HandbookNodeUpdatedEvent(
        string GrainName,
        string GrainType, 
        string HandbookName,
        string NodeName, 
        string NewValue) : IHandbookEvent;
}
