/*
 * One object of the hierarchy read model, with the name of its parent scope.
 */
namespace Telvalor.Techno.Contracts.Hierarchy;

[GenerateSerializer]
public record HierarchyItemDetails(string Name, string Type, string DisplayName, string? ParentName);
