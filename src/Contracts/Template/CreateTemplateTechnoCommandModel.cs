using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Contracts.Template;

/// <summary>
/// Kind names the object kind ("base", "scope") that instances of the template get.
/// </summary>
[GenerateSerializer]
public record CreateTemplateTechnoCommandModel : CreateTechnoInstanceCommandModel
{
    [Id(0)] public string Kind { get; init; } = string.Empty;
}
