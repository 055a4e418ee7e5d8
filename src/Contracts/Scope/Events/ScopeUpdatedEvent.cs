/*
 * Event recorded when a scope object is updated; membership changes are not part of it and travel
 * in their own events.
 */
using Telvalor.Techno.Contracts.Events.InstanceEvents;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.Scope.Events;

/// <summary>
/// Field order matches BasicUpdatedEvent, with ModifiedBy before Attributes.
/// </summary>
[GenerateSerializer]
public record ScopeUpdatedEvent(
    string GrainName,
    string GrainType,
    string DisplayName,
    string Description,
    DateTime UpdatedUtc,
    string? ParentTemplate,
    string ModifiedBy,
    Dictionary<string, string> Attributes,
    List<VariableDefinition> TemplatedVariables,
    List<VariableDefinition> Variables,
    List<EmbeddedVariableDefinition> EmbeddedVariables,
    List<HandlerDefinition> TemplatedHandlers,
    List<HandlerDefinition> Handlers) : ITechnoInstanceUpdatedEvent;
