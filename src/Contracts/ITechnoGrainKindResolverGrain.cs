namespace Telvalor.Techno.Contracts;

public interface ITechnoGrainKindResolverGrain : IGrainWithGuidKey
{
    Task<IReadOnlyCollection<string>> GetAllRegisteredKinds();

    /// <summary>
    /// Null for an unknown kind.
    /// </summary>
    Task<Type?> GetGrainInterfaceForKind(string kind);
}
