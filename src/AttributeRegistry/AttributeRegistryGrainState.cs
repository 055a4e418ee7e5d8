/*
 * Persisted state of the attribute registry grain, starting as an empty list.
 */
namespace Telvalor.Techno.AttributeRegistry
{
    public class AttributeRegistryGrainState
    {
        public List<AttributeEntity> AvailableAttributes { get; set; } = new();
    }
}
