/*
 * One row returned by IDerivationGrain queries, for an object or a template.
 */
namespace Telvalor.Techno.Contracts.Derivation;

[GenerateSerializer]
public record DerivationItemDetails(string Name, string Type, string DisplayName, string? Kind, string? TemplateName);
