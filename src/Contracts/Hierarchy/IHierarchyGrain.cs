/*
 * Read model of the object tree: the queries return rows, children, a parent and ancestors, and
 * the On methods feed it changes to objects and scope memberships.
 */
namespace Telvalor.Techno.Contracts.Hierarchy;

/// <summary>
/// Read model of the object tree: which scope holds which object.
/// </summary>
public interface IHierarchyGrain : IGrainWithGuidKey
{
    Task<IReadOnlyList<HierarchyItemDetails>> GetDetails(string? filterText = null);
    Task<IReadOnlyList<HierarchyItemDetails>> GetScopeChildren(string scopeName);
    Task<HierarchyItemDetails?> GetParent(string technoName);
    Task<IReadOnlyList<string>> GetAncestorNames(string technoName);
    Task OnTechnoCreated(string name, string displayName, string type);
    Task OnTechnoUpdated(string name, string displayName);
    Task OnTechnoDeleted(string name);
    /// <summary>
    /// GetParent returning one item and OnTechnoParentRemoved taking only the child name mean each
    /// object has at most one parent here.
    /// </summary>
    Task OnTechnoChildAdded(string parentName, string childName);
    Task OnTechnoParentRemoved(string childName);
}
