/*
 * Event recorded when a scope object is deleted, naming only the grain.
 */
using Telvalor.Techno.Contracts.Events.InstanceEvents;

namespace Telvalor.Techno.Contracts.Scope.Events;

[GenerateSerializer]
public record ScopeDeletedEvent(string GrainName, string GrainType) : ITechnoInstanceDeletedEvent;
