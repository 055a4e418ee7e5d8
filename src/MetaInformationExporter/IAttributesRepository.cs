/*
 * Storage for exported attribute records: ensure the table exists, add in bulk, or delete all.
 */
namespace Telvalor.Techno.MetaInformationExporter
{
    public interface IAttributesRepository
    {
        Task EnsureTableCreatedAsync();

        Task AddRangeAsync(IEnumerable<AttributeDto> attributes);
        
        Task DeleteAllAsync();
    }
}
