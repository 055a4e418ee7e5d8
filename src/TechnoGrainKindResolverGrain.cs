using Telvalor.Techno.Contracts;

namespace Telvalor.Techno
{
    /// <summary>
    /// Kind lookups ignore case because every key is stored lower-cased and every query is
    /// lower-cased before lookup.
    /// </summary>
    public class TechnoGrainKindResolverGrain : ITechnoGrainKindResolverGrain
    {
        /// <summary>
        /// The map of the grain kind representation.
        /// </summary>
        /// <remarks>
        /// The key is the lower case kind and the value the type.
        /// </remarks>
        private readonly Dictionary<string, Type> _kindsMap = new();

        public TechnoGrainKindResolverGrain(IEnumerable<ITechnoKindDefinition> definitions)
        {
            foreach (var d in definitions)
            {
                // Add throws if two definitions share a kind that differs only in case, so kinds
                // must be unique ignoring case.
                _kindsMap.Add(d.Kind.ToLower(), d.ObjectType);
            }
        }
        
        public Task<IReadOnlyCollection<string>> GetAllRegisteredKinds()
            => Task.FromResult<IReadOnlyCollection<string>>(_kindsMap.Keys.ToList());

        public Task<Type?> GetGrainInterfaceForKind(string kind)
        {
            if (_kindsMap.TryGetValue(kind.ToLower(), out var type))
            {
                return Task.FromResult<Type?>(type);
            }
            
            // An unknown kind yields null rather than an exception.
            return Task.FromResult<Type?>(null);
        }
    }
}
