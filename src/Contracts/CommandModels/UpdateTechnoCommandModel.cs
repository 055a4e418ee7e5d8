using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.CommandModels;

/// <summary>
/// Display name and description are always replaced; a null collection keeps the stored one.
/// </summary>
[GenerateSerializer]
public record UpdateTechnoCommandModel
{
    [Id(0)] public string DisplayName { get; init; } = string.Empty;
    [Id(1)] public string Description { get; init; } = string.Empty;
    [Id(2)] public Dictionary<string, string>? Attributes { get; init; }
    [Id(3)] public List<VariableDefinition>? Variables { get; init; }
    [Id(4)] public List<HandlerDefinition>? Handlers { get; init; }
    [Id(5)] public string UpdatedBy { get; init; } = string.Empty;
}
