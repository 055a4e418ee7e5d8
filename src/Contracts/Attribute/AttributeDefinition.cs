namespace Telvalor.Techno.Contracts.Attribute;

/// <summary>
/// A registered attribute; HandbookName names the handbook whose values a HandbookValue attribute takes.
/// </summary>
[GenerateSerializer]
public record AttributeDefinition(string Name, string DisplayName, AttributeDefinition.AttributeKind Kind, string? HandbookName = null)
{
    public enum AttributeKind
    {
        Text,
        HandbookValue
    }
}
