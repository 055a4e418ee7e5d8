/*
 * Keeps every handbook tree of the project in one persisted singleton grain, and changes those
 * trees through create, update, read and delete calls. Contract HandbookNode trees are mapped into
 * stored HandbookNodeEntity trees and back, and every node lookup goes through
 * GetHandbookNodeOrThrow. Each successful change writes state first and only then emits a matching
 * event, so a failed write raises no event. Node names stay unique across a whole handbook tree,
 * root included.
 */
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts.Handbook;
using Telvalor.Techno.Shared;
using Telvalor.Techno.TechnoGrains.Handbook.Events;
using Orleans;
using Orleans.Runtime;

namespace Telvalor.Techno.TechnoGrains.Handbook;

public class HandbookRegistryGrain : Grain, IHandbookRegistryGrain
{
    /// <summary>
    /// Persisted under the name State in the mainStateStore provider; it holds the registry's name,
    /// display data and the list of handbook roots.
    /// </summary>
    private readonly IPersistentState<HandbookRegistryGrainState> _state;
    private readonly ILogger<HandbookRegistryGrain> _logger;

    public HandbookRegistryGrain(
        [PersistentState("State", "mainStateStore")]
        IPersistentState<HandbookRegistryGrainState> state,
        ILogger<HandbookRegistryGrain> logger)
    {
        _state = state;
        _logger = logger;
    }

    public override Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // Only the Guid.Empty key may activate, so all callers share one registry instance; any
        // other key fails activation.
        if (this.GetPrimaryKey() != Guid.Empty)
        {
            throw new InvalidOperationException("HandbookRegistryGrain is a singleton and has to be called by default id");
        }

        return base.OnActivateAsync(cancellationToken);
    }

    public async Task CreateHandbookAsync(HandbookNode handBook)
    {
        // Structure is checked before existence, so a tree with repeated names fails even when its
        // root name is already taken.
        if (!CheckHandbookStructure(handBook))
        {
            throw new ArgumentException($"Handbook and all its child nodes must have unique names");
        }

        // Handbook names are compared with exact, case-sensitive string equality.
        if (_state.State.Handbooks.Any(x => x.Name == handBook.Name))
        {
            throw new ArgumentException($"{handBook.Name} already exists in the project");
        }

        // Nothing has been stored yet, so once the first handbook is accepted the registry itself
        // is announced, before that handbook is written.
        if (!_state.RecordExists)
        {
            await this.EmitEventAsync(new HandbookRegistryCreatedEvent(
                _state.State.Name,
                typeof(HandbookRegistryGrain).FullName!,
                _state.State.DisplayName,
                _state.State.Description,
                _state.State.CreatedUtc));
        }

        // The contract tree is mapped to its stored entity form before being kept in state.
        _state.State.Handbooks.Add(handBook.Map());
        await _state.WriteStateAsync();
        // The event carries the caller's contract tree, not the mapped entity.
        await this.EmitEventAsync(new HandbookAddedEvent(_state.State.Name, typeof(HandbookRegistryGrain).FullName!, handBook));
    }

    public async Task UpdateHandbookAsync(HandbookNode handBook)
    {
        // Existence is checked first here, which is the reverse of the order in
        // CreateHandbookAsync.
        if (_state.State.Handbooks.All(x => x.Name != handBook.Name))
        {
            throw new ArgumentException($"{handBook.Name} doesn't exists in the project");
        }

        if (!CheckHandbookStructure(handBook))
        {
            throw new ArgumentException($"Handbook and all its child nodes must have unique names");
        }

        // The old tree is replaced whole, not merged. The new one is appended, so the handbook
        // moves to the end of the list that GetHandbooks returns.
        _state.State.Handbooks.RemoveAll(x => x.Name == handBook.Name);
        _state.State.Handbooks.Add(handBook.Map());
        await _state.WriteStateAsync();

        await this.EmitEventAsync(new HandbookUpdatedEvent(_state.State.Name, typeof(HandbookRegistryGrain).FullName!, handBook));
    }

    public async Task CreateHandbookNodeAsync(string handBookName, string name, string value, string? parentNode = null)
    {
        // With parentNode null the lookup returns the handbook root, so the new node becomes a
        // direct child of the root.
        var node = GetHandbookNodeOrThrow(handBookName, parentNode, out var handBook, out _);

        // The whole handbook is searched, root included, not only the parent, to keep the tree-wide
        // name uniqueness that CheckHandbookStructure enforces.
        if (name == handBook.Name || handBook.GetChildNodeRecursively(name, out var _) is not null)
        {
            throw new ArgumentException($"Node {name} already exists in {handBookName}");
        }

        node.Children.Add(new HandbookNodeEntity(name, value));
        await _state.WriteStateAsync();

        await this.EmitEventAsync(new HandbookNodeAddedEvent(_state.State.Name, typeof(HandbookRegistryGrain).FullName!, handBookName, name, value, parentNode));
    }

    public Task<IReadOnlyList<HandbookNode>> GetHandbooks(string? filter = null)
    {
        IEnumerable<HandbookNodeEntity> handbooks = _state.State.Handbooks;
        
        // Null, empty or whitespace-only filters return every handbook. Otherwise Contains matches
        // ordinally, so the filter "book" keeps "Handbook" but not "BOOKS".
        if (!string.IsNullOrWhiteSpace(filter))
        {
            handbooks = handbooks.Where(x => x.Name.Contains(filter));
        }
        
        // ToArray materializes the mapped sequence, so the result does not enumerate live state
        // after the call returns.
        return Task.FromResult<IReadOnlyList<HandbookNode>>(handbooks.Select(x => x.Map()).ToArray());
    }

    public async Task<HandbookNode> ReadHandbookNodeHierarchyAsync(string handBookName, string? nodeName = default)
    {
        // The lookup is synchronous; because the method is async, any ArgumentException it throws
        // surfaces through the returned task.
        await Task.CompletedTask;
        
        // With nodeName null, the whole handbook from its root is returned.
        return GetHandbookNodeOrThrow(handBookName, nodeName, out _, out _).Map();
    }

    public async Task<string?> ReadHandbookNodeValueOrDefaultAsync(string handBookName, string nodeName)
    {
        await Task.CompletedTask;
        // Any failure, whether a missing handbook or a missing node, becomes null instead of an
        // exception.
        try
        {
            return GetHandbookNodeOrThrow(handBookName, nodeName, out _, out _).Value;
        }
        catch
        {
            return null;
        }
    }

    public async Task UpdateHandbookNodeAsync(string handBookName, string name, string newValue)
    {
        // Only the value changes; the node keeps its name and children. A missing handbook or node
        // throws before anything is written.
        GetHandbookNodeOrThrow(handBookName, name, out _, out _).Value = newValue;
        await _state.WriteStateAsync();

        await this.EmitEventAsync(new HandbookNodeUpdatedEvent(_state.State.Name, typeof(HandbookRegistryGrain).FullName!, handBookName, name, newValue));
    }

    public async Task DeleteHandbookAsync(string handBookName)
    {
        // Deleting an unknown name is a no-op: there is no write and no event.
        if (_state.State.Handbooks.RemoveAll(x => x.Name == handBookName) > 0)
        {
            await _state.WriteStateAsync();
            await this.EmitEventAsync(new HandbookDeletedEvent(_state.State.Name, typeof(HandbookRegistryGrain).FullName!, handBookName));
        }
    }

    public async Task DeleteHandbookNodeAsync(string handBookName, string nodeName)
    {
        var nodeToDelete = GetHandbookNodeOrThrow(handBookName, nodeName, out _, out var parent);
        // A null parent means nothing is removed, so nothing is written or emitted. A missing
        // handbook or node still throws from the lookup.
        if (parent?.Children.Remove(nodeToDelete) == true)
        {
            await _state.WriteStateAsync();
            await this.EmitEventAsync(new HandbookNodeDeletedEvent(_state.State.Name, typeof(HandbookRegistryGrain).FullName!, handBookName, nodeName));
        }
    }

    /// <summary>
    /// Resolves a handbook root by name and, when nodeName is given, a node anywhere in its tree
    /// together with that node's parent. It throws ArgumentException when either is missing, and
    /// leaves parent null when it returns the root.
    /// </summary>
    private HandbookNodeEntity GetHandbookNodeOrThrow(string handBookName, string? nodeName, out HandbookNodeEntity handBook, out HandbookNodeEntity? parent)
    {
        parent = default;
        handBook = _state.State.Handbooks.FirstOrDefault(x => x.Name == handBookName) 
                   ?? throw new ArgumentException($"Handbook {handBookName} does not exist in project");

        if (nodeName is not null)
        {
            return handBook.GetChildNodeRecursively(nodeName, out parent)
                   ?? throw new ArgumentException($"Node {nodeName} does not exist in {handBookName}");
        }

        return handBook;
    }

    private static bool CheckHandbookStructure(HandbookNode root)
    {
        // One set is shared across the whole recursion, so duplicates are caught between any two
        // levels of the tree, not only among siblings.
        var names = new HashSet<string>();
        
        return CheckRecursively(root);
        
        // HashSet.Add returns false on a repeat, and && together with All stop early. For root A
        // with children B and A, adding the second A fails and the check returns false.
        bool CheckRecursively(HandbookNode node) 
            => names.Add(node.Name) && node.Children.All(CheckRecursively);
    }
}
