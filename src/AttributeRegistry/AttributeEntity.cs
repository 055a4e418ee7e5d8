/*
 * Stored form of one registry attribute. Name and DisplayName are fixed at construction, while
 * Kind and HandbookName stay settable.
 */
using Telvalor.Techno.Contracts.Attribute;

namespace Telvalor.Techno.AttributeRegistry
{
    public class AttributeEntity
    {
        public AttributeEntity(string name, string displayName, AttributeDefinition.AttributeKind kind, string? handbookName = null)
        {
            Name = name;
            DisplayName = displayName;
            Kind = kind;
            // HandbookName defaults to null; the registry grain requires it only for the
            // HandbookValue kind.
            HandbookName = handbookName;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public AttributeDefinition.AttributeKind Kind { get; set; }
        public string? HandbookName { get; set; }
    }
}
