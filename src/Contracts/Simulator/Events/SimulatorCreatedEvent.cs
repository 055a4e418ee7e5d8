/*
 * Event recorded when a simulator object is created; it holds the common creation fields but none
 * of the simulator settings (generator, Enabled, Sample).
 */
using Telvalor.Techno.Contracts.Events.InstanceEvents;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.Simulator.Events;

/// <summary>
/// Same field order as ScopeCreatedEvent, with CreatedBy before Attributes, so positional
/// construction must follow it.
/// </summary>
[GenerateSerializer]
public record SimulatorCreatedEvent(
    string GrainName,
    string GrainType,
    string DisplayName,
    string Description,
    DateTime CreatedUtc,
    string? ParentTemplate,
    string CreatedBy,
    Dictionary<string, string> Attributes,
    List<VariableDefinition> TemplatedVariables,
    List<VariableDefinition> Variables,
    List<EmbeddedVariableDefinition> EmbeddedVariables,
    List<HandlerDefinition> TemplatedHandlers,
    List<HandlerDefinition> Handlers) : ITechnoInstanceCreatedEvent;
