/*
 * Serializable Orleans event carrying a new handbook node's name and value; ParentNode defaults to
 * null when omitted.
 */
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events;

[GenerateSerializer]
public record HandbookNodeAddedEvent(
    string GrainName,
    string GrainType, 
    string HandBookName,
    string Name, 
    string Value, 
    string ParentNode = null) : IHandbookEvent;
