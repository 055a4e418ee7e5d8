/*
 * Read view common to every object and template: identity, audit data, attributes, embedded,
 * templated and own variables, and templated and own handlers.
 */
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts;

/// <summary>
/// SimulatorProjection and TemplateProjection derive from it and pass every parameter on by
/// position, so adding or moving one means updating both base calls.
/// </summary>
[GenerateSerializer]
public record TechnoProjection(
    string Name,
    string DisplayName,
    string Description,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    string? ParentTemplate,
    string CreatedBy,
    string ModifiedBy,
    Dictionary<string, string> Attributes,
    List<EmbeddedVariableDefinition> EmbeddedVariables,
    List<VariableDefinition> TemplatedVariables,
    List<VariableDefinition> Variables,
    List<HandlerDefinition> TemplatedHandlers,
    List<HandlerDefinition> Handlers);
