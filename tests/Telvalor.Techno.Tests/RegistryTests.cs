/*
 * Integration tests for the project-wide registry grains, all keyed by Guid.Empty. The handbook
 * registry keeps trees with unique names and publishes its changes on a stream. The attribute
 * registry checks kinds, handbook links and names and persists its definitions. The project
 * registry, hierarchy and derivation grains follow objects as they are created, renamed, grouped
 * and deleted. Object names carry per-test prefixes because all tests share one silo.
 */
using Orleans.Runtime;
using Telvalor.Techno.Contracts.Attribute;
using Telvalor.Techno.Contracts.Derivation;
using Telvalor.Techno.Contracts.Events;
using Telvalor.Techno.Contracts.Handbook;
using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Contracts.ProjectRegistry;
using Telvalor.Techno.Contracts.Scope;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.TechnoGrains.Handbook.Events;
using static Telvalor.Techno.Tests.Make;

namespace Telvalor.Techno.Tests;

[Collection("silo")]
public class RegistryTests
{
    private readonly SiloFixture _silo;

    public RegistryTests(SiloFixture silo) => _silo = silo;

    /// <summary>
    /// Builds a handbook node; the children are kept in the order given.
    /// </summary>
    private static HandbookNode Node(string name, string value, params HandbookNode[] children) => new(name, value, children.ToList());

    [Fact]
    public async Task HandbookRegistryKeepsUniqueTreesAndEmitsEvents()
    {
        // The probe is subscribed before any change, because it only collects what is published
        // from then on.
        var events = await _silo.Listen<ITechnoEvent>("ProjectRepositoryStream", Guid.Empty);
        var registry = _silo.Client.GetGrain<IHandbookRegistryGrain>(Guid.Empty);
        await registry.CreateHandbookAsync(Node("units", "", Node("temp", "C"), Node("press", "bar")));
        await registry.CreateHandbookAsync(Node("colors", ""));

        // The filter matches part of a name: nit finds units but not colors.
        Assert.Equal(new[] { "units" }, (await registry.GetHandbooks("nit")).Select(x => x.Name));
        // A second root named units is rejected, and so is a tree in which a name repeats, even at
        // a different depth.
        await Assert.ThrowsAsync<ArgumentException>(() => registry.CreateHandbookAsync(Node("units", "")));
        await Assert.ThrowsAsync<ArgumentException>(() => registry.CreateHandbookAsync(Node("dup", "", Node("a", "1", Node("a", "2")))));

        // With no parent name the node goes under the root; gauge goes under press.
        await registry.CreateHandbookNodeAsync("units", "flow", "m3/h");
        await registry.CreateHandbookNodeAsync("units", "gauge", "barg", "press");
        await registry.UpdateHandbookNodeAsync("units", "temp", "K");
        Assert.Equal("K", await registry.ReadHandbookNodeValueOrDefaultAsync("units", "temp"));
        // A missing node reads as null rather than throwing.
        Assert.Null(await registry.ReadHandbookNodeValueOrDefaultAsync("units", "none"));
        Assert.Equal("barg", Assert.Single((await registry.ReadHandbookNodeHierarchyAsync("units", "press")).Children).Value);

        await registry.DeleteHandbookNodeAsync("units", "flow");
        // Children keep their creation order after flow is removed.
        Assert.Equal(new[] { "temp", "press" }, (await registry.ReadHandbookNodeHierarchyAsync("units")).Children.Select(x => x.Name));
        await registry.UpdateHandbookAsync(Node("colors", "", Node("red", "#f00")));
        await registry.DeleteHandbookAsync("colors");
        Assert.Equal(new[] { "units" }, (await registry.GetHandbooks()).Select(x => x.Name));

        // Eight successful changes were made: two handbook creates, two node creates, one node
        // update, one node delete, one handbook update and one handbook delete.
        await Eventually.True(() => Task.FromResult(events.Snapshot().OfType<IHandbookEvent>().Count() >= 8), "every change is published");
        Assert.Contains(events.Snapshot(), x => x is HandbookNodeDeletedEvent { NodeName: "flow" });
    }

    [Fact]
    public async Task AttributeRegistryChecksKindsHandbooksAndNames()
    {
        await _silo.Client.GetGrain<IHandbookRegistryGrain>(Guid.Empty).CreateHandbookAsync(Node("attrunits", "", Node("m", "metre")));
        var registry = _silo.Client.GetGrain<IAttributeRegistryGrain>(Guid.Empty);
        await registry.CreateOrUpdateAttributeAsync(new("serial", "Serial", AttributeDefinition.AttributeKind.Text));
        await registry.CreateOrUpdateAttributeAsync(new("unit", "Unit", AttributeDefinition.AttributeKind.HandbookValue, "attrunits"));
        // Using the same name again updates the definition instead of adding another.
        await registry.CreateOrUpdateAttributeAsync(new("serial", "Serial number", AttributeDefinition.AttributeKind.Text));

        // Reading after deactivation checks that definitions are persisted rather than only held
        // in memory.
        await _silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
        Assert.Equal("Serial number", (await registry.GetAttributeOrDefaultAsync("serial"))!.DisplayName);
        Assert.Contains(await registry.GetAvailableAttributesAsync(), x => x.Name == "unit" && x.HandbookName == "attrunits");

        // A handbook attribute needs an existing handbook, and a name containing a space is
        // refused.
        await Assert.ThrowsAsync<ArgumentException>(() => registry.CreateOrUpdateAttributeAsync(new("u2", "U", AttributeDefinition.AttributeKind.HandbookValue)));
        await Assert.ThrowsAsync<ArgumentException>(() => registry.CreateOrUpdateAttributeAsync(new("u3", "U", AttributeDefinition.AttributeKind.HandbookValue, "nohandbook")));
        await Assert.ThrowsAsync<ArgumentException>(() => registry.CreateOrUpdateAttributeAsync(new("bad name", "B", AttributeDefinition.AttributeKind.Text)));

        await registry.DeleteAttributeAsync("unit");
        Assert.Null(await registry.GetAttributeOrDefaultAsync("unit"));
    }

    [Fact]
    public async Task ProjectRegistryFollowsCreateUpdateAndDelete()
    {
        var registry = _silo.Client.GetGrain<IProjectRegistryGrain>(Guid.Empty);
        var grain = await Basic(_silo.Client, "reg1", new[] { Var("x") });
        // The registry records the implementing type name of the grain.
        Assert.Contains(await registry.GetGrains(), x => x.GrainName == "reg1" && x.GrainType.EndsWith(".BasicGrain"));

        await grain.UpdateAsync(new UpdateTechnoCommandModel { DisplayName = "Registered" });
        Assert.Equal("Registered", (await registry.GetGrainDetailsByName("reg1"))!.DisplayName);
        // Unknown names read as null.
        Assert.Null(await registry.GetGrainDetailsByName("unknown"));

        await grain.DeleteAsync();
        Assert.DoesNotContain(await registry.GetGrains(), x => x.GrainName == "reg1");
    }

    [Fact]
    public async Task HierarchyFiltersAndDeletesSubtrees()
    {
        await Basic(_silo.Client, "hy_pump", new[] { Var("x") });
        await Basic(_silo.Client, "hy_valve", new[] { Var("x") });
        var area = _silo.Client.GetGrain<IScopeGrain>("hy_area");
        await area.CreateAsync(new CreateTechnoInstanceCommandModel { DisplayName = "Area" });
        await area.AddMembers(new[] { "hy_pump", "hy_valve" });
        var hierarchy = _silo.Client.GetGrain<IHierarchyGrain>(Guid.Empty);

        // Search ignores case and returns the match together with its scope.
        var found = await hierarchy.GetDetails("HY_PUMP");
        Assert.Equal(new[] { "hy_area", "hy_pump" }, found.Select(x => x.Name).Order());
        Assert.Equal(new[] { "hy_pump", "hy_valve" }, (await hierarchy.GetScopeChildren("hy_area")).Select(x => x.Name).Order());

        await area.DeleteAsync();
        // Deleting the scope removes its whole subtree from the hierarchy, including both members.
        Assert.DoesNotContain(await hierarchy.GetDetails("hy_"), x => true);
    }

    [Fact]
    public async Task DerivationListsObjectsTemplatesAndRenames()
    {
        var grain = await Basic(_silo.Client, "dv_obj", new[] { Var("x") });
        var derivation = _silo.Client.GetGrain<IDerivationGrain>(Guid.Empty);
        Assert.Contains(await derivation.GetDetails(), x => x.Name == "dv_obj");

        await grain.UpdateAsync(new UpdateTechnoCommandModel { DisplayName = "Renamed dv" });
        // Derivation search goes by display name and ignores case.
        Assert.Equal("Renamed dv", Assert.Single(await derivation.GetDetails("renamed DV")).DisplayName);

        await grain.DeleteAsync();
        // A deleted object no longer appears.
        Assert.Empty(await derivation.GetDetails("dv_obj"));
    }
}
