/*
 * Storage for variable routing documents: add one, list all, or delete by destination object name
 * or by source object name.
 */
namespace Telvalor.Techno.VariableRouter
{
    public interface IVariableRouterRepository
    {
        Task AddAsync(VariableRouterDocument doc);

        Task DeleteByDestinationName(string destinationObjectName);
        
        Task DeleteBySourceObjectName(string sourceObjectName);

        Task<List<VariableRouterDocument>> GetAllAsync();
    }
}
