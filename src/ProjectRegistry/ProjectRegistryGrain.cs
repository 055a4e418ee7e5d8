/*
 * Keeps a persisted list of registry details, one entry per grain name, and answers lookups from
 * it. Register replaces any entry of the same name, Update changes only the display name, and
 * Unregister removes by name; each change is written to the store before the call completes.
 * GetGrainByNameOrDefault turns a registered name into a grain reference using the stored grain
 * type.
 */
using Orleans.Runtime;
using Telvalor.Techno.Contracts.ProjectRegistry;

namespace Telvalor.Techno.ProjectRegistry;

/// <summary>
/// Every object and template of the project by name; one grain at Guid.Empty.
/// </summary>
public class ProjectRegistryGrain : Grain, IProjectRegistryGrain
{
    private readonly IPersistentState<ProjectRegistryState> _state;

    public ProjectRegistryGrain([PersistentState("State", "mainStateStore")] IPersistentState<ProjectRegistryState> state)
    {
        _state = state;
    }

    private List<GrainRegistryDetails> Details => _state.State.RegistryDetails;

    public async Task Register(GrainRegistryDetails details)
    {
        // Removing first keeps names unique, so re-registering a name replaces its entry instead
        // of adding a second.
        Details.RemoveAll(x => x.GrainName == details.GrainName);
        Details.Add(details);
        await _state.WriteStateAsync();
    }

    public async Task Update(string grainName, string displayName)
    {
        var index = Details.FindIndex(x => x.GrainName == grainName);
        // An unknown name is ignored and nothing is written.
        if (index < 0)
            return;

        Details[index] = Details[index] with { DisplayName = displayName };
        await _state.WriteStateAsync();
    }

    public async Task Unregister(string grainName)
    {
        if (Details.RemoveAll(x => x.GrainName == grainName) > 0)
            await _state.WriteStateAsync();
    }

    public Task<IReadOnlyCollection<GrainRegistryDetails>> GetGrains()
        => Task.FromResult<IReadOnlyCollection<GrainRegistryDetails>>(Details.ToArray());

    public Task<GrainRegistryDetails?> GetGrainDetailsByName(string grainName)
        => Task.FromResult(Details.FirstOrDefault(x => x.GrainName == grainName));

    public async Task<T?> GetGrainByNameOrDefault<T>(string grainName) where T : class, IGrainWithStringKey
    {
        var details = await GetGrainDetailsByName(grainName);
        return details is null ? null : GrainFactory.GetGrain<T>(grainName, details.GrainType);
    }
}
