/*
 * Single registry that keeps all handbook trees in one persisted Orleans state and serves create,
 * read, update and delete calls on handbooks and single nodes. Node-level methods find their
 * target through GetHandbookNodeOrThrow, change the stored entities in memory, then call
 * WriteStateAsync. Whole incoming trees pass through CheckHandbookStructure, which rejects any
 * repeated name and keeps lookups by node name unambiguous. Tree reads return new HandbookNode
 * copies built by Map.
 */
using Orleans;
using Orleans.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Telvalor.Techno.Contracts.Handbook;
using Microsoft.Extensions.Logging;

namespace Telvalor.Techno.Handbook;

[GrainType("handbookregistry-plain")]
public class HandbookRegistryGrain : Grain, IHandbookRegistryGrain
{
    private readonly IPersistentState<HandbookRegistryGrainState> _state;
    private readonly ILogger<HandbookRegistryGrain> _logger;

    public HandbookRegistryGrain(
        [PersistentState(stateName: "State", storageName: "mainStateStore")] IPersistentState<HandbookRegistryGrainState> state, 
        ILogger<HandbookRegistryGrain> logger)
    {
        _state = state;
        _logger = logger;
    }

    public override Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // Only the Guid.Empty key may activate, so all callers share one registry state; any other
        // key fails activation.
        if (this.GetPrimaryKey() != Guid.Empty)
        {
            throw new InvalidOperationException("HandbookRegistryGrain is a singleton and has to be called by default id");
        }

        return base.OnActivateAsync(cancellationToken);
    }

    public async Task CreateHandbookAsync(HandbookNode handBook)
    {
        if (!CheckHandbookStructure(handBook))
        {
            throw new ArgumentException("Handbook and all its child nodes must have unique names");
        }

        if (_state.State.Handbooks.Any(x => x.Name == handBook.Name))
        {
            throw new ArgumentException($"{handBook.Name} already exists in the project");
        }

        _state.State.Handbooks.Add(handBook.Map());

        await _state.WriteStateAsync();
    }

    public async Task UpdateHandbookAsync(HandbookNode handBook)
    {
        if (_state.State.Handbooks.All(x => x.Name != handBook.Name))
        {
            throw new ArgumentException($"{handBook.Name} doesn't exists in the project");
        }

        if (!CheckHandbookStructure(handBook))
        {
            throw new ArgumentException("Handbook and all its child nodes must have unique names");
        }

        // Replacement swaps the whole stored tree for the new one; nodes absent from the input are
        // dropped.
        _state.State.Handbooks.RemoveAll(x => x.Name == handBook.Name);
        _state.State.Handbooks.Add(handBook.Map());

        await _state.WriteStateAsync();
    }

    public async Task CreateHandbookNodeAsync(string handBookName, string name, string value, string parentNode = null)
    {
        // A null parentNode resolves to the handbook root, so the new node becomes a top-level
        // child.
        var node = GetHandbookNodeOrThrow(handBookName, parentNode, out var hb, out _);
        
        // The duplicate check covers the entire handbook below the root, not only the chosen
        // parent's children.
        if (hb.GetChildNodeRecursively(name, out _) != null)
        {
            throw new ArgumentException($"Node {name} already exists in {handBookName}");
        }

        node.Children.Add(new HandbookNodeEntity(name, value));
        await _state.WriteStateAsync();
    }

    public Task<IReadOnlyList<HandbookNode>> GetHandbooks(string filter = null)
    {
        var handbooks = _state.State.Handbooks;

        if (!string.IsNullOrWhiteSpace(filter))
        {
            // Filtering uses string.Contains, an ordinal case-sensitive substring match; for
            // example filter 'pump' matches 'pumps' but not 'Pump'.
            handbooks = handbooks
                .Where(x => x.Name.Contains(filter))
                .ToList();
        }

        return Task.FromResult<IReadOnlyList<HandbookNode>>(handbooks
            .Select(x => x.Map()).ToArray());
    }

    public async Task<HandbookNode> ReadHandbookNodeHierarchyAsync(string handBookName, string nodeName = null)
    {
        await Task.CompletedTask;
        return GetHandbookNodeOrThrow(handBookName, nodeName, out _, out _).Map();
    }

    public async Task<string> ReadHandbookNodeValueOrDefaultAsync(string handBookName, string nodeName)
    {
        await Task.CompletedTask;

        // Any failure, a missing handbook or a missing node, is turned into a null result.
        try
        {
            return GetHandbookNodeOrThrow(
                handBookName, nodeName, 
                out _, out _).Value;
        }
        catch
        {
            return null;
        }
    }

    public async Task UpdateHandbookNodeAsync(string handBookName, string name, string newValue)
    {
        var node = GetHandbookNodeOrThrow(
            handBookName, name, 
            out _, out _);

        node.Value = newValue;
        await _state.WriteStateAsync();
    }

    public async Task DeleteHandbookAsync(string handBookName)
    {
        // Storage is written only when something was actually removed, so deleting an unknown name
        // is a silent no-op.
        if (_state.State.Handbooks.RemoveAll(x => x.Name == handBookName) > 0)
        {
            await _state.WriteStateAsync();
        }
    }

    public async Task DeleteHandbookNodeAsync(string handBookName, string nodeName)
    {
        var node = GetHandbookNodeOrThrow(handBookName, nodeName, out _, out var parent);

        // With a null nodeName the lookup returns the root with a null parent, so nothing is
        // removed and nothing is written.
        if (parent?.Children.Remove(node) == true)
        {
            await _state.WriteStateAsync();
        }
    }

    private HandbookNodeEntity GetHandbookNodeOrThrow(string handBookName, string nodeName, out HandbookNodeEntity handBook, out HandbookNodeEntity? parent)
    {
        parent = null;
        handBook = _state.State.Handbooks.FirstOrDefault(x => x.Name == handBookName)
                   ?? throw new ArgumentException($"Handbook {handBookName} does not exist in project");

        // A null nodeName selects the handbook itself with parent left null; otherwise the node is
        // searched among descendants and a miss throws.
        return nodeName != null 
            ? handBook.GetChildNodeRecursively(nodeName, out parent) 
              ?? throw new ArgumentException($"Node {nodeName} does not exist in {handBookName}") 
            : handBook;
    }

    private static bool CheckHandbookStructure(HandbookNode root)
    {
        var names = new HashSet<string>();

        bool CheckNode(HandbookNode node)
        {
            // HashSet.Add returns false on a repeated name and All stops at the first false, so a
            // root A with children B and A fails at the second A.
            return names.Add(node.Name)
                   && node.Children.All(CheckNode);
        }

        return CheckNode(root);
    }
}
