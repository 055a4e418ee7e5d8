using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Contracts.Template;

/// <summary>
/// A template of a kind; its instances carry its variables and handlers as templated parts.
/// </summary>
public interface ITemplateGrain : ITechnoGrain
{
    Task CreateAsync(CreateTemplateTechnoCommandModel createCommand);
    Task<ITechnoInstanceGrain> CreateInstanceAsync(string name, CreateTechnoInstanceCommandModel model);
}
