/*
 * Tracks which object variables are historized. The object-to-names map is persisted through
 * Orleans IPersistentState, and a hash set of the SipHash of each object and variable name pair
 * gives fast lookups. Initialize must run once the state is loaded and before ContainsVariable is
 * relied on, because the set is not persisted. The upsert and delete handlers change the map and
 * the set together and write state only when something actually changed.
 */
using Telvalor.Techno.Contracts.Variable;
using Telvalor.Techno.Shared;
using Orleans.Runtime;

namespace Telvalor.Techno.Historizer
{
    public class HistorizerStateManager
    {
        private readonly IPersistentState<HistorizerState> _state;
        /// <summary>
        /// Holds one hash for each name in VariablesByObject and is rebuilt by Initialize, never
        /// stored.
        /// </summary>
        private readonly HashSet<ulong> _variablesCache = new();

        public HistorizerStateManager(IPersistentState<HistorizerState> state)
            => _state = state;

        public bool IsLoadingServiceAccessible => _state.State.IsLoadingServiceAccessible;

        public void Initialize()
        {
            // Initialize only adds to the set, so calling it again leaves the cache unchanged.
            foreach (var (objectId, variablesList) in _state.State.VariablesByObject)
            {
                foreach (var variableName in variablesList)
                {
                    _variablesCache.Add(SipHash.Hash(objectId, variableName));
                }
            }
        }

        public async Task UpdateStateAsync(bool isLoadingServiceAccessible)
        {
            _state.State.IsLoadingServiceAccessible = isLoadingServiceAccessible;
            
            // The state is written even when the flag keeps its old value.
            await _state.WriteStateAsync();
        }

        public bool ContainsVariable(ulong hash) => _variablesCache.Contains(hash);

        public async Task HandleInstanceUpsertedAsync(string objectName, IEnumerable<VariableDefinition> variables)
        {
            var needsSave = false;

            var instanceVariables = new HashSet<string>();
            foreach (var variable in variables)
            {
                var variableName = variable.Name;
                instanceVariables.Add(variableName);

                // For definitions A (historized) and B (not), A is added if absent and B is
                // removed if present. Either change sets needsSave.
                needsSave |= variable.IsHistorize
                    ? SaveVariable(objectName, variableName)
                    : RemoveVariable(objectName, variableName);
            }

            // Removes names stored for this object that the upsert no longer lists; with {A, C}
            // stored and A, B upserted, C is dropped.
            needsSave |= RemoveStaleVariables(objectName, instanceVariables);
            
            if (needsSave)
                await _state.WriteStateAsync();
        }

        public async Task HandleInstanceDeleted(string objectName)
        {
            if(RemoveObject(objectName))
                await _state.WriteStateAsync();
        }

        private bool SaveVariable(string objectName, string variableName)
        {
            if (!_state.State.VariablesByObject.TryGetValue(objectName, out HashSet<string>? variables))
            {
                variables = new HashSet<string>();

                _state.State.VariablesByObject.Add(objectName, variables);
            }

            if (variables.Add(variableName))
            {
                _variablesCache.Add(SipHash.Hash(objectName, variableName));
                
                return true;
            }

            return false;
        }
        
        private bool RemoveVariable(string objectName, string variableName)
        {
            if (!_state.State.VariablesByObject.TryGetValue(objectName, out HashSet<string>? variables))
                return false;                              
            
            if (variables.Remove(variableName))
            {
                _variablesCache.Remove(SipHash.Hash(objectName, variableName));
                
                return true;
            }

            return false;
        }
        
        private bool RemoveStaleVariables(string objectName, HashSet<string> instanceVariables)
        {
            if (!_state.State.VariablesByObject.TryGetValue(objectName, out var variables))
                return false;                              
            
            var needsSave = false;
            
            // The names are copied to an array because removing from a HashSet while enumerating
            // it throws.
            foreach (var variableName in variables.ToArray())
            {
                if (!instanceVariables.Contains(variableName) && variables.Remove(variableName))
                {
                    needsSave = true;
                    
                    _variablesCache.Remove(SipHash.Hash(objectName, variableName));
                }
            }

            // When every variable of an object stops being historized, its empty set is removed
            // here, so the object entry disappears from the state.
            if (variables.Count == 0)
                needsSave |= _state.State.VariablesByObject.Remove(objectName);
                                      
            return needsSave;
        }

        private bool RemoveObject(string objectName)
        {
            // The removed set is returned so that each of its hashes can also be cleared from the
            // cache.
            if (!_state.State.VariablesByObject.Remove(objectName, out HashSet<string>? variables))
                return false;

            foreach (var variableName in variables)
            {
                _variablesCache.Remove(SipHash.Hash(objectName, variableName));
            }

            return true;
        }
    }
}
