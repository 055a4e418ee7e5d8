using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Contracts;

/// <summary>
/// A technical object or template, keyed by its name.
/// </summary>
public interface ITechnoGrain : IGrainWithStringKey
{
    Task UpdateAsync(UpdateTechnoCommandModel updateCommand);
    Task DeleteAsync();
    Task<TechnoProjection> GetProjection();
}
