/*
 * Extension that turns a stored derivation document into the DerivationItemDetails contract.
 * Arguments are positional, and Type comes before DisplayName.
 */
using Telvalor.Techno.Contracts.Derivation;

namespace Telvalor.Techno.Derivation
{
    public static class DerivationMapping
    {
        public static DerivationItemDetails Map(this DerivationDetailsDocument detailsDocument)
        {
            return new DerivationItemDetails(
                detailsDocument.Name,
                detailsDocument.Type,
                detailsDocument.DisplayName,            
                detailsDocument.Kind,
                detailsDocument.TemplateName);
        }
    }
}
