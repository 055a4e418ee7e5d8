/*
 * Keeps a flat MongoDB collection with one document per techno, each holding its parent name and
 * an ordered array of ancestor names, and answers hierarchy queries from it. Lifecycle
 * notifications insert, rename or delete entries, or attach and detach children. Attaching and
 * detaching recompute in memory the ancestor arrays of the moved node and all its descendants,
 * then write them back in one bulk write. OnActivateAsync must run before any other method,
 * because it binds the collection field they all use and ensures an index on the ancestor array.
 * Filtered queries return each match together with its ancestors, with no name repeated.
 */
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

using MongoDB.Bson;
using MongoDB.Driver;

using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Shared;

using Orleans;

namespace Telvalor.Techno.Hierarchy;

public class HierarchyGrain : Grain, IHierarchyGrain {

    private const string HierarchyCollectionName = "Hierarchy";

    private readonly IMongoDatabase _database;
    private readonly ILogger<HierarchyGrain> _log;

    /// <summary>
    /// Assigned only in OnActivateAsync and null until then, so every query and update depends on
    /// activation having run.
    /// </summary>
    private IMongoCollection<HierarchyDetailsDocument> _documents = null!;

    public HierarchyGrain(IMongoDatabase database, ILogger<HierarchyGrain> log) {
        _database = database;
        _log = log;
    }

    public async Task<IReadOnlyList<HierarchyItemDetails>> GetDetails(string? filterText = null) {
        // A null or empty filter returns every document; any other text is searched as a regex
        // over name and display name.
        if (string.IsNullOrEmpty(filterText)) {
            return await GetDetailsCore();
        }

        return await GetDetailsCoreFiltered(filterText);
    }

    public async Task<IReadOnlyList<HierarchyItemDetails>> GetScopeChildren(string scopeName) {
        // Matches any document whose ancestor array contains the scope name, so descendants at
        // every depth are returned, not only direct children.
        FilterDefinition<HierarchyDetailsDocument> filter =
            Builders<HierarchyDetailsDocument>.Filter.Where(x => x.Ancestors.Contains(scopeName));

        IReadOnlyList<HierarchyDetailsDocument> children = await _documents.Find(filter).ToListAsync();

        return children.Select(x => x.Map()).ToArray();
    }

    public async Task<HierarchyItemDetails?> GetParent(string technoName) {
        HierarchyDetailsDocument? currentTechnoDocument =
            (await _documents.Find(x => x.Name == technoName).FirstOrDefaultAsync());

        // Returns null both when the techno is unknown and when it has no parent.
        if (currentTechnoDocument?.ParentName is null) {
            return null;
        }

        HierarchyDetailsDocument? parentDocument =
            await _documents.Find(x => x.Name == currentTechnoDocument.ParentName).FirstOrDefaultAsync();

        return parentDocument is null ? null : parentDocument.Map();
    }

    public async Task<IReadOnlyList<string>> GetAncestorNames(string technoName) {
        HierarchyDetailsDocument? document = await _documents.Find(x => x.Name == technoName).FirstOrDefaultAsync();

        // An unknown name yields an empty list; the array runs from the root to the direct parent,
        // in the order UpdateAncestors builds it.
        return document is null ? Array.Empty<string>() : document.Ancestors;
    }

    private async Task<IReadOnlyList<HierarchyItemDetails>> GetDetailsCore() {
        // An aggregate with no stages reads the whole collection.
        IReadOnlyList<HierarchyDetailsDocument> documents = await _documents.Aggregate().ToListAsync();
        return documents.Select(x => x.Map()).ToArray();
    }

    public override async Task OnActivateAsync(CancellationToken cancellationToken) {
        _documents = _database.GetCollection<HierarchyDetailsDocument>(HierarchyCollectionName);

        IndexKeysDefinition<HierarchyDetailsDocument> builder =
            Builders<HierarchyDetailsDocument>.IndexKeys.Ascending(d => d.Ancestors);

        // Index on the ancestor array serves the subtree lookups in GetScopeChildren,
        // OnTechnoDeleted and the reparent methods; MongoDB accepts creating an identical index
        // again on later activations.
        await _documents.Indexes.CreateOneAsync(new CreateIndexModel<HierarchyDetailsDocument>(builder));

        await base.OnActivateAsync(cancellationToken);
    }

    public async Task OnTechnoCreated(string name, string displayName, string type) {
        // A new techno has no parent; it enters a tree only through OnTechnoChildAdded.
        HierarchyDetailsDocument document = new HierarchyDetailsDocument {
            Name = name,
            DisplayName = displayName,
            Type = type
        };

        await _documents.InsertOneAsync(document);
    }

    public async Task OnTechnoUpdated(string name, string displayName) {
        // Get-update-replace as designer have small and simple data.
        HierarchyDetailsDocument document =
            await (await _documents.FindAsync(x => x.Name == name)).FirstOrDefaultAsync();
        // An unknown name is ignored without error.
        if (document is null) {
            return;
        }

        document.DisplayName = displayName;
        await _documents.ReplaceOneAsync(x => x.Name == name, document);
    }

    public async Task OnTechnoDeleted(string name) {
        // Collects every descendant, meaning any document listing the name among its ancestors,
        // then adds the node itself, so the whole subtree goes in one DeleteMany.
        FilterDefinition<HierarchyDetailsDocument> filter =
            Builders<HierarchyDetailsDocument>.Filter.AnyEq(x => x.Ancestors, name);

        List<string> technoNames = await _documents.Find(filter).Project(x => x.Name).ToListAsync();
        technoNames.Add(name);

        FilterDefinition<HierarchyDetailsDocument> deleteFilter =
            Builders<HierarchyDetailsDocument>.Filter.In(x => x.Name, technoNames);
        await _documents.DeleteManyAsync(deleteFilter);
    }

    public async Task OnTechnoChildAdded(string parentName, string childName) {
        // FirstAsync throws when either name is missing, so both technos must already exist.
        HierarchyDetailsDocument scope = await _documents.Find(x => x.Name == parentName).FirstAsync();
        HierarchyDetailsDocument member = await _documents.Find(x => x.Name == childName).FirstAsync();
        // Setting the parent name lets the recursion from scope find the member as a child and
        // rebuild its ancestors along with those of its subtree.
        member.ParentName = parentName;

        // Descendants of the child are found through their ancestor arrays, which still contain
        // childName before the move.
        FilterDefinition<HierarchyDetailsDocument> filter =
            Builders<HierarchyDetailsDocument>.Filter.AnyEq(x => x.Ancestors, childName);

        List<HierarchyDetailsDocument> affectedDocuments = await (await _documents.FindAsync(filter)).ToListAsync();

        affectedDocuments.Insert(0, member);
        // Example: scope "B" with ancestors ["A"], child "C" with descendant "D" under it;
        // afterwards C has ["A","B"] and D has ["A","B","C"].
        UpdateAncestorsRecursive(affectedDocuments, scope);

        List<WriteModel<HierarchyDetailsDocument>> updateOperations =
            new List<WriteModel<HierarchyDetailsDocument>>(affectedDocuments.Count);

        updateOperations.AddRange(
            affectedDocuments.Select(
                x => new ReplaceOneModel<HierarchyDetailsDocument>(
                    Builders<HierarchyDetailsDocument>.Filter.Eq(y => y.Name, x.Name),
                    x)));
        // Each document is replaced whole, matched by name.
        await _documents.BulkWriteAsync(updateOperations);
    }

    public async Task OnTechnoParentRemoved(string childName) {
        HierarchyDetailsDocument child = await _documents.Find(x => x.Name == childName).FirstAsync();
        child.ParentName = null;
        // The detached child becomes a root with no parent and an empty ancestor array.
        child.Ancestors = Array.Empty<string>();

        FilterDefinition<HierarchyDetailsDocument> filter =
            Builders<HierarchyDetailsDocument>.Filter.AnyEq(x => x.Ancestors, childName);

        List<HierarchyDetailsDocument> affectedDocuments = await (await _documents.FindAsync(filter)).ToListAsync();

        // Recursion starts at the child, so descendant arrays now begin at it; D directly under C
        // becomes ["C"].
        UpdateAncestorsRecursive(affectedDocuments, child);

        // This is the moved child.
        affectedDocuments.Insert(0, child);

        List<WriteModel<HierarchyDetailsDocument>> updateOperations =
            new List<WriteModel<HierarchyDetailsDocument>>(affectedDocuments.Count);

        updateOperations.AddRange(
            affectedDocuments.Select(
                x => new ReplaceOneModel<HierarchyDetailsDocument>(
                    Builders<HierarchyDetailsDocument>.Filter.Eq(y => y.Name, x.Name),
                    x)));
        await _documents.BulkWriteAsync(updateOperations);
    }

    private async Task<IReadOnlyList<HierarchyItemDetails>> GetDetailsCoreFiltered(string filterText) {
        // filterText is applied as a case-insensitive regular expression, not a literal, so
        // characters like '.' or '*' keep their regex meaning.
        BsonRegularExpression regex = new BsonRegularExpression(new Regex(filterText, RegexOptions.IgnoreCase));

        FilterDefinition<HierarchyDetailsDocument> nameFilter =
            Builders<HierarchyDetailsDocument>.Filter.Regex(x => x.Name, regex);

        FilterDefinition<HierarchyDetailsDocument> displayNameFilter =
            Builders<HierarchyDetailsDocument>.Filter.Regex(x => x.DisplayName, regex);

        FilterDefinition<HierarchyDetailsDocument> filter =
            Builders<HierarchyDetailsDocument>.Filter.Or(nameFilter, displayNameFilter);

        IReadOnlyList<HierarchyDetailsDocument> filtered = await _documents.Find(filter).ToListAsync();

        // No matches means no ancestors to look up, so the second query is skipped.
        if (filtered.Count == 0) {
            return Array.Empty<HierarchyItemDetails>();
        }

        // Ancestor names of all matches, deduplicated, are fetched in a single In query.
        IEnumerable<string> ancestors = filtered.SelectMany(x => x.Ancestors).Distinct();

        FilterDefinition<HierarchyDetailsDocument> ancestorsFilter =
            Builders<HierarchyDetailsDocument>.Filter.In(x => x.Name, ancestors);

        IReadOnlyList<HierarchyDetailsDocument> ancestorsDocuments = await _documents.Find(ancestorsFilter).ToListAsync();

        // Matches come first and DistinctBy keeps the first entry per name, so a match that is
        // also another match's ancestor appears once.
        return filtered.Select(x => x.Map())
            .Concat(ancestorsDocuments.Select(x => x.Map()))
            .DistinctBy(x => x.Name)
            .ToArray();
    }

    /// <summary>
    /// Depth-first walk over the in-memory list: each item whose parent is root gets root's
    /// ancestors plus root's name, then acts as root for its own children; items not reachable from
    /// root keep their arrays.
    /// </summary>
    private static void UpdateAncestorsRecursive(List<HierarchyDetailsDocument> items, HierarchyDetailsDocument root) {
        foreach (HierarchyDetailsDocument child in items.Where(x => x.ParentName == root.Name)) {
            UpdateAncestors(root, child);
            UpdateAncestorsRecursive(items, child);
        }
    }

    private static void UpdateAncestors(HierarchyDetailsDocument parent, HierarchyDetailsDocument child) {
        // A new array one longer than the parent's; parent "B" with ["A"] gives the child
        // ["A","B"].
        child.Ancestors = new string[parent.Ancestors.Length + 1];
        Array.Copy(parent.Ancestors, child.Ancestors, parent.Ancestors.Length);
        child.Ancestors[^1] = parent.Name;
    }
}
