/*
 * Sends each create, update and delete of an object or template to the singleton registry,
 * hierarchy and derivation grains, all at Guid.Empty. Objects reach all three; templates reach
 * only the registry and derivation. Calls run one after another, each awaited, so a failure stops
 * the later ones and leaves earlier read models already changed.
 */
using Telvalor.Techno.Contracts.Derivation;
using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Contracts.ProjectRegistry;

namespace Telvalor.Techno.Shared;

/// <summary>
/// Keeps the project registry and the hierarchy and derivation read models in step with the
/// objects and templates. The grain type is the calling grain's class full name.
/// </summary>
public static class RegistrationExtensions
{
    public static async Task RegisterTechnoGrain(this Grain grain, IGrainFactory factory, string name, string displayName,
        Type interfaceType, string? parentTemplate)
    {
        // The concrete class name is stored so GetGrainByNameOrDefault can resolve the right
        // implementation later.
        var grainType = grain.GetType().FullName!;
        // Register replaces an existing entry of the same name, so re-registering is not
        // duplicated in the registry.
        await Registry(factory).Register(new GrainRegistryDetails(name, displayName, grainType, interfaceType));
        await factory.GetGrain<IHierarchyGrain>(Guid.Empty).OnTechnoCreated(name, displayName, grainType);
        await Derivation(factory).OnTechnoObjectCreated(name, displayName, grainType, parentTemplate);
    }

    public static async Task UpdateTechnoGrain(this Grain grain, IGrainFactory factory, string name, string displayName)
    {
        // The registry ignores unknown names, but hierarchy and derivation are still notified.
        await Registry(factory).Update(name, displayName);
        await factory.GetGrain<IHierarchyGrain>(Guid.Empty).OnTechnoUpdated(name, displayName);
        await Derivation(factory).OnTechnoObjectUpdated(name, displayName);
    }

    public static async Task UnregisterTechnoGrain(this Grain grain, IGrainFactory factory, string name)
    {
        // The name leaves the registry first, so lookups by name stop resolving before the read
        // models are updated.
        await Registry(factory).Unregister(name);
        await factory.GetGrain<IHierarchyGrain>(Guid.Empty).OnTechnoDeleted(name);
        await Derivation(factory).OnTechnoObjectDeleted(name);
    }

    public static async Task RegisterTemplateGrain(this Grain grain, IGrainFactory factory, string name, string displayName,
        string kind, Type interfaceType)
    {
        // Templates are not added to the hierarchy; the kind is forwarded only to derivation.
        var grainType = grain.GetType().FullName!;
        await Registry(factory).Register(new GrainRegistryDetails(name, displayName, grainType, interfaceType));
        await Derivation(factory).OnTemplateCreated(name, displayName, grainType, kind);
    }

    public static async Task UpdateTemplateGrain(this Grain grain, IGrainFactory factory, string name, string displayName)
    {
        await Registry(factory).Update(name, displayName);
        await Derivation(factory).OnTemplateUpdated(name, displayName);
    }

    public static async Task UnregisterTemplateGrain(this Grain grain, IGrainFactory factory, string name)
    {
        await Registry(factory).Unregister(name);
        await Derivation(factory).OnTemplateDeleted(name);
    }

    private static IProjectRegistryGrain Registry(IGrainFactory factory) => factory.GetGrain<IProjectRegistryGrain>(Guid.Empty);

    private static IDerivationGrain Derivation(IGrainFactory factory) => factory.GetGrain<IDerivationGrain>(Guid.Empty);
}
