/*
 * Storage for variable records: ensure the table exists, add in bulk, or delete all.
 */
namespace Telvalor.Techno.MetaInformationExporter
{
    public interface IVariablesRepository
    {
        Task EnsureTableCreatedAsync();

        Task AddRangeAsync(IEnumerable<VariableDto> variables);
        
        Task DeleteAllAsync();
    }
}
