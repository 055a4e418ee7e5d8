/*
 * Grain contract for registering, listing, reading and deleting attribute definitions, each
 * addressed by its name.
 */
namespace Telvalor.Techno.Contracts.Attribute;

public interface IAttributeRegistryGrain : IGrainWithGuidKey
{
    Task CreateOrUpdateAttributeAsync(AttributeDefinition attribute);
    Task<IReadOnlyCollection<AttributeDefinition>> GetAvailableAttributesAsync();
    Task<AttributeDefinition?> GetAttributeOrDefaultAsync(string name);
    Task DeleteAttributeAsync(string name);
}
