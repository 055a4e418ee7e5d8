/*
 * Event recorded when a basic object is created, carrying its full initial definition: display
 * data, creator, template link, attributes, and the templated, own and embedded variables and
 * handlers.
 */
using Telvalor.Techno.Contracts.Events.InstanceEvents;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.Basic.Events;

/// <summary>
/// Attributes comes before CreatedBy here, so positional construction must follow this record's own
/// order and not that of the other creation events.
/// </summary>
[GenerateSerializer]
public record BasicCreatedEvent(
    string GrainName,
    string GrainType,
    string DisplayName,
    string Description,
    DateTime CreatedUtc,
    string? ParentTemplate,
    Dictionary<string, string> Attributes,
    string CreatedBy,
    List<VariableDefinition> TemplatedVariables,
    List<VariableDefinition> Variables,
    List<EmbeddedVariableDefinition> EmbeddedVariables,
    List<HandlerDefinition> TemplatedHandlers,
    List<HandlerDefinition> Handlers) : ITechnoInstanceCreatedEvent;
