/*
 * Keeps an in-memory two-level index of routing records (source object name, then source variable
 * name, to a list of destinations) and mirrors every change to the persistence repository. Init
 * must run first: it loads all records and replaces the whole cache. The add, remove and clean
 * methods change the cache first and then the repository, while GetDestinations reads only the
 * cache.
 */
using Telvalor.Techno.VariableRouter;

namespace Telvalor.Techno.VariableRouter;

internal sealed class FastVariableRouterRepository
{
    private readonly IVariableRouterRepository _variableRouterRepository;

    /// <summary>
    /// Not readonly because Init swaps in a new dictionary.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<RouterDestination>>> _cache = new();

    public FastVariableRouterRepository(IVariableRouterRepository variableRouterRepository)
    {
        _variableRouterRepository = variableRouterRepository;
    }

    public async Task Init()
    {
        var dbRecords = await _variableRouterRepository.GetAllAsync();
        // Records (A,x,B), (A,x,C) and (A,y,B) become A -> { x: [B, C], y: [B] }.
        _cache = dbRecords
            .GroupBy(x => x.SourceObjectName)
            .ToDictionary(y => y.Key,
                y => y.GroupBy(z => z.SourceVariable)
                    .ToDictionary(w => w.Key,
                    w => w.Select(u => new RouterDestination(u.DestinationObjectName, u.DestinationVariable, u.DestinationStreamNamespace)).ToList())
            );
    }

    /// <summary>
    /// Lazy iterator that yields nothing when the source or variable is unknown. It walks the
    /// cached list itself, so that list must not change until enumeration ends.
    /// </summary>
    public IEnumerable<RouterDestination> GetDestinations(string sourceObjectName, string sourceVariableName)
    {
        // No expectation that a source will exist.
        if (!_cache.TryGetValue(sourceObjectName, out var variables))
            yield break;
        
        // No expectation that the variable will have any destinations.
        if (!variables.TryGetValue(sourceVariableName, out var destinations))
            yield break;
            
        foreach (var p in destinations)
            yield return p;
    }

    public async Task AddDestinationAsync(string sourceObjectName, string sourceVariableName,
        string destinationObjectName, string destinationVariableName, string destinationStreamNamespace)
    {
        // Add the path in the in-memory cache.
        _cache.TryAdd(sourceObjectName, new Dictionary<string, List<RouterDestination>>());
        var variables = _cache[sourceObjectName];
        
        // TryAdd keeps any existing entry. Duplicates are not checked, so adding the same
        // destination twice stores it twice.
        variables.TryAdd(sourceVariableName, new List<RouterDestination>());
        variables[sourceVariableName]
            .Add(new RouterDestination(destinationObjectName, destinationVariableName, destinationStreamNamespace));

        // Add the document in the persistence layer.
        var doc = new VariableRouterDocument()
        {
            RecordId = Guid.NewGuid(),
            
            SourceObjectName = sourceObjectName,
            SourceVariable = sourceVariableName,
            
            DestinationObjectName = destinationObjectName,
            DestinationVariable = destinationVariableName,
            DestinationStreamNamespace = destinationStreamNamespace
        };
        
        // Runs after the cache update, so a failing AddAsync leaves the new entry in the cache.
        await _variableRouterRepository.AddAsync(doc);
    }

    public async Task RemoveSourceAsync(string sourceObjectName)
    {
        // Removing an absent source is a no-op on the cache.
        _cache.Remove(sourceObjectName);

        await _variableRouterRepository.DeleteBySourceObjectName(sourceObjectName);
    }

    public async Task CleanDestinationAsync(string destinationObjectName)
    {
        // RemoveAll changes list contents, not dictionary keys, so iterating Keys here is allowed.
        // Emptied lists stay as keys.
        foreach (var source in _cache.Keys)
        {
            var variables = _cache[source];
            foreach (var variable in variables.Keys)
            {
                variables[variable].RemoveAll(x => x.DestinationObjectName == destinationObjectName);
            }
        }

        await _variableRouterRepository.DeleteByDestinationName(destinationObjectName);
    }
}
