/*
 * One persisted routing record linking a source object's variable to a destination object,
 * variable and stream namespace. Init groups these records by their source fields.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Telvalor.Techno.VariableRouter;

public sealed class VariableRouterDocument
{
    [BsonId]
    public Guid RecordId { get; set; }

    public string SourceObjectName { get; set; } = null!;

    public string SourceVariable { get; set; } = null!;
    
    public string DestinationObjectName { get; set; } = null!;
    
    public string DestinationVariable { get; set; } = null!;
    
    public string DestinationStreamNamespace { get; set; } = null!;
}
