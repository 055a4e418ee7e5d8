namespace Telvalor.Techno.Contracts.ProjectRegistry;

/// <summary>
/// Every object and template of the project by name.
/// </summary>
public interface IProjectRegistryGrain : IGrainWithGuidKey
{
    Task Register(GrainRegistryDetails details);
    Task Update(string grainName, string displayName);
    Task Unregister(string grainName);
    Task<IReadOnlyCollection<GrainRegistryDetails>> GetGrains();

    /// <summary>
    /// Null for an unknown name.
    /// </summary>
    Task<GrainRegistryDetails?> GetGrainDetailsByName(string grainName);

    /// <summary>
    /// The registered grain as T, or null for an unknown name.
    /// </summary>
    Task<T?> GetGrainByNameOrDefault<T>(string grainName) where T : class, IGrainWithStringKey;
}
