/*
 * Persists variable-routing documents in the MongoDB collection "VariableRouter", supporting
 * insert, read-all, and bulk deletion by source or destination object name.
 */
using MongoDB.Driver;


namespace Telvalor.Techno.VariableRouter;

public class VariableRouterRepository : IVariableRouterRepository
{
    public const string VariableRouterCollectionName = "VariableRouter";

    private readonly IMongoDatabase _database;


    public VariableRouterRepository(IMongoDatabase database)
    {
        _database = database;
    }

    public async Task AddAsync(VariableRouterDocument doc) => await GetCollection().InsertOneAsync(doc);

    /// <summary>
    /// The always-true filter loads every document into one list, without paging.
    /// </summary>
    public async Task<List<VariableRouterDocument>> GetAllAsync() => await GetCollection().Find(_ => true).ToListAsync();

    /// <summary>
    /// Deletes all documents with this DestinationObjectName; if none match, nothing is removed.
    /// </summary>
    public async Task DeleteByDestinationName(string destinationObjectName)
    {
        var filter = Builders<VariableRouterDocument>.Filter.Eq(x => x.DestinationObjectName, destinationObjectName);
        await GetCollection().DeleteManyAsync(filter);
    }
    public async Task DeleteBySourceObjectName(string sourceObjectName)
    {
        var filter = Builders<VariableRouterDocument>.Filter.Eq(x => x.SourceObjectName, sourceObjectName);
        await GetCollection().DeleteManyAsync(filter);
    }

    private IMongoCollection<VariableRouterDocument> GetCollection() => _database.GetCollection<VariableRouterDocument>(VariableRouterCollectionName);

}
