/*
 * Storage for object-attribute records: ensure the table exists, add in bulk, or delete all.
 */
namespace Telvalor.Techno.MetaInformationExporter
{
    public interface IObjectAttributesRepository
    {
        Task EnsureTableCreatedAsync();

        Task AddRangeAsync(IEnumerable<ObjectAttributeDto> attributes);
        
        Task DeleteAll();
    }
}
