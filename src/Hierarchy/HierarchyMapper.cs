/*
 * Converts a stored hierarchy document into the contract details record, copying name, type,
 * display name and parent name but not the ancestors.
 */
using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.Hierarchy;

public static class HierarchyMapper {
    public static HierarchyItemDetails Map(this HierarchyDetailsDocument document) {
        return new HierarchyItemDetails(
            document.Name,
            document.Type,
            document.DisplayName,
            document.ParentName);
    }
}
