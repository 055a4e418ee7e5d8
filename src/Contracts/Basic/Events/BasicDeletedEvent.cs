/*
 * Event recorded when a basic object is deleted, naming only the grain.
 */
using Telvalor.Techno.Contracts.Events.InstanceEvents;

namespace Telvalor.Techno.Contracts.Basic.Events;

[GenerateSerializer]
public record BasicDeletedEvent(string GrainName, string GrainType) : ITechnoInstanceDeletedEvent;
