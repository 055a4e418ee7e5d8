namespace Telvalor.Techno.Contracts.Derivation;

/// <summary>
/// Read model of objects and templates, and which template each object was made from.
/// </summary>
public interface IDerivationGrain : IGrainWithGuidKey
{
    Task OnTechnoObjectCreated(string name, string displayName, string grainType, string? parentTemplateName);
    Task OnTemplateCreated(string name, string displayName, string grainType, string kind);
    Task OnTechnoObjectUpdated(string name, string newDisplayName);
    Task OnTemplateUpdated(string name, string newDisplayName);
    Task OnTechnoObjectDeleted(string name);
    Task OnTemplateDeleted(string name);
    Task<IReadOnlyList<DerivationItemDetails>> GetDetails(string? filterText = null);
    Task<IReadOnlyList<DerivationItemDetails>> GetDerivedByTemplateName(string templateName);
}
