/*
 * Keeps the registry of attribute definitions in an Orleans grain's persisted state, converting
 * between contract definitions and stored entities with Map. A write validates the definition,
 * replaces any entry with the same name and persists the state. Reads map stored entries back
 * without touching storage.
 */
using Telvalor.Techno.Contracts;
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts.Attribute;
using Telvalor.Techno.Contracts.Handbook;
using Telvalor.Techno.Handbook;
using static Telvalor.Techno.Contracts.Attribute.AttributeDefinition;
using Orleans;
using Orleans.Runtime;

namespace Telvalor.Techno.AttributeRegistry
{
    public class AttributeRegistryGrain : Grain, IAttributeRegistryGrain
    {
        private readonly IPersistentState<AttributeRegistryGrainState> _state;

        public AttributeRegistryGrain(
            [PersistentState("State", "mainStateStore")]
            IPersistentState<AttributeRegistryGrainState> state)
        {
            _state = state;
        }

        public async Task CreateOrUpdateAttributeAsync(AttributeDefinition attribute)
        {
            // HandbookValue attributes need a handbook name. This check runs before the handbook
            // lookup, which makes the later null-forgiving use sound.
            if (attribute.Kind == AttributeKind.HandbookValue && attribute.HandbookName == null)
                throw new ArgumentException("handbookName cannot be null if kind is HandbookValue");
            if (!NamingRules.AttributeNameRuleRegex.IsMatch(attribute.Name))
                throw new ArgumentException($"The name {attribute.Name} doesn't match naming rules.");
            if (attribute.Kind == AttributeKind.HandbookValue)
            {
                // The handbook registry is the Guid.Empty grain. A null root node means no
                // handbook by that name exists, so the attribute is rejected before state changes.
                var handbookRootNode = await GrainFactory.GetGrain<IHandbookRegistryGrain>(Guid.Empty)
                    .ReadHandbookNodeHierarchyAsync(attribute.HandbookName!);
                if (handbookRootNode == null)
                    throw new ArgumentException($"Handbook {attribute.HandbookName} has not been found");
            }

            // Remove-then-add keeps names unique. An update replaces the old entry but moves it to
            // the end of the list.
            _state.State.AvailableAttributes.RemoveAll(x => x.Name == attribute.Name);
            _state.State.AvailableAttributes.Add(attribute.Map());
            await _state.WriteStateAsync();
        }

        public async Task<IReadOnlyCollection<AttributeDefinition>> GetAvailableAttributesAsync()
        {
            await Task.CompletedTask;
            
            return _state.State.AvailableAttributes.Select(x => x.Map()).ToList();
        }

        public async Task<AttributeDefinition?> GetAttributeOrDefaultAsync(string name)
        {
            await Task.CompletedTask;
            return _state.State.AvailableAttributes.FirstOrDefault(x => x.Name == name)?.Map();
        }
        
        public async Task DeleteAttributeAsync(string name)
        {
            var removed = _state.State.AvailableAttributes.RemoveAll(x => x.Name == name);
            // State is written only when something was removed, so deleting an unknown name does
            // nothing.
            if (removed > 0) await _state.WriteStateAsync();
        }
    }
}
