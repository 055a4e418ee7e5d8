using Telvalor.Techno.Contracts.Streams;

namespace Telvalor.Techno;

public class VariableStreamNamespaceResolver : IVariableStreamNamespaceResolver
{
    /// <summary>
    /// The map of the stream namespace representation.
    /// </summary>
    /// <remarks>
    /// &lt;grain type full name, stream namespace&gt;
    /// </remarks>
    private readonly Dictionary<string, string> _namespaceMap = new();
    
    public VariableStreamNamespaceResolver(IEnumerable<IVariableStreamNamespaceProvider> providers)
    {
        foreach (var p in providers)
        {
            // The indexer overwrites, so when two providers share a grain type the last one
            // enumerated wins.
            _namespaceMap[p.GrainType.FullName!] = p.VariableStreamNamespace;
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for a grain type no provider registered; lookup is by type full
    /// name and case-sensitive.
    /// </summary>
    public string GetNamespace(string grainType) 
        => _namespaceMap[grainType];
}
