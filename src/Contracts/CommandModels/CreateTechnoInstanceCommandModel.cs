using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.CommandModels;

/// <summary>
/// Creates an object; the name is the grain key. Templated parts are filled by the template, which
/// also fills a missing display name and description.
/// </summary>
[GenerateSerializer]
public record CreateTechnoInstanceCommandModel
{
    [Id(0)] public string? DisplayName { get; init; }
    [Id(1)] public string? Description { get; init; }
    [Id(2)] public string? ParentTemplate { get; init; }
    [Id(3)] public Dictionary<string, string> Attributes { get; init; } = new();
    [Id(4)] public List<VariableDefinition> Variables { get; init; } = new();
    [Id(5)] public List<HandlerDefinition> Handlers { get; init; } = new();
    [Id(6)] public List<VariableDefinition> TemplatedVariables { get; init; } = new();
    [Id(7)] public List<HandlerDefinition> TemplatedHandlers { get; init; } = new();
    [Id(8)] public string CreatedBy { get; init; } = string.Empty;
}
