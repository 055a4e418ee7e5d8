using MongoDB.Bson.Serialization.Attributes;

namespace Telvalor.Techno.Shared;

/// <summary>
/// An object in the hierarchy read model; Ancestors runs from the root scope down to the parent.
/// </summary>
public class HierarchyDetailsDocument
{
    [BsonId]
    public string Name { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? ParentName { get; set; }
    public string[] Ancestors { get; set; } = Array.Empty<string>();
}
