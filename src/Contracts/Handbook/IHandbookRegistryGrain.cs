/*
 * Grain contract for handbooks, trees of name and value nodes that are created whole or node by
 * node, read as subtrees or single values, and updated or deleted; Orleans.Metadata supplies
 * DefaultGrainType, which picks the grain class an interface reference resolves to when several
 * classes implement it.
 */
using Orleans.Metadata;

namespace Telvalor.Techno.Contracts.Handbook;

/// <summary>
/// Two grain classes implement this; the default is the one that emits handbook events.
/// </summary>
[DefaultGrainType("handbookregistry")]
public interface IHandbookRegistryGrain : IGrainWithGuidKey
{
    /// <summary>
    /// Every node method takes the handbook name plus a bare node name, with no path, so a node is
    /// found by name within its handbook.
    /// </summary>
    Task CreateHandbookAsync(HandbookNode handBook);
    Task UpdateHandbookAsync(HandbookNode handBook);
    Task CreateHandbookNodeAsync(string handBookName, string name, string value, string? parentNode = null);
    Task<IReadOnlyList<HandbookNode>> GetHandbooks(string? filter = null);
    Task<HandbookNode> ReadHandbookNodeHierarchyAsync(string handBookName, string? nodeName = null);
    Task<string?> ReadHandbookNodeValueOrDefaultAsync(string handBookName, string nodeName);
    Task UpdateHandbookNodeAsync(string handBookName, string name, string newValue);
    Task DeleteHandbookAsync(string handBookName);
    Task DeleteHandbookNodeAsync(string handBookName, string nodeName);
}
