/*
 * MongoDB document keyed by Name through BsonId, holding type, display name, kind and template
 * name strings under a class-name discriminator.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Telvalor.Techno.Derivation;

[BsonDiscriminator(nameof(DerivationDetailsDocument))]
public class DerivationDetailsDocument
{
    [BsonId]
    public string Name { get; set; }

    public string Type { get; set; }
    public string DisplayName { get; set; }
    public string Kind { get; set; }
    public string TemplateName { get; set; }
}
