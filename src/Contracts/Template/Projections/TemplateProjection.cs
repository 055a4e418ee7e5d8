/*
 * Read view of a template: the common TechnoProjection fields with the instance Kind in front.
 */
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.Template.Projections;

/// <summary>
/// Kind comes first, and the other parameters only initialize the inherited properties of the same
/// names, in the base record's order.
/// </summary>
[GenerateSerializer]
public record TemplateProjection(
    string Kind,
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
    List<HandlerDefinition> Handlers)
    : TechnoProjection(Name, DisplayName, Description, CreatedUtc, UpdatedUtc, ParentTemplate, CreatedBy, ModifiedBy,
        Attributes, EmbeddedVariables, TemplatedVariables, Variables, TemplatedHandlers, Handlers);
