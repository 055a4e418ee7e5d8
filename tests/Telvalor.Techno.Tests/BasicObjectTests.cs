/*
 * Integration tests that drive one basic object grain through its life on a shared test silo:
 * create, read back its projection, update, delete, refuse invalid handler definitions, store and
 * publish variable values, and survive deactivation through grain storage. Creation is also
 * checked against the project registry, hierarchy and derivation grains, which all list the new
 * object. Objects are built with the statically imported helpers (Var, Def, Value, Text, Basic,
 * Number). Because grain state outlives each test, every test uses its own object names.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Orleans.Configuration;
using Orleans.Storage;
using Orleans.Runtime;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Basic;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Derivation;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Contracts.ProjectRegistry;
using Telvalor.Techno.Contracts.Variable;
using static Telvalor.Techno.Tests.Make;

namespace Telvalor.Techno.Tests;

/// <summary>
/// Every class in the "silo" collection gets the same SiloFixture, and xUnit runs tests of one
/// collection one after another, so grains created here stay alive for later tests.
/// </summary>
[Collection("silo")]
public class BasicObjectTests
{
    private readonly SiloFixture _silo;

    public BasicObjectTests(SiloFixture silo) => _silo = silo;

    /// <summary>
    /// The registry is a single grain under the key Guid.Empty; reading this property only builds a
    /// reference and makes no call.
    /// </summary>
    private IProjectRegistryGrain Registry => _silo.Client.GetGrain<IProjectRegistryGrain>(Guid.Empty);

    [Fact]
    public async Task CreatedObjectIsProjectedRegisteredAndRefusedTwice()
    {
        // A grain reference exists before the object does; the object only comes into being
        // through CreateAsync.
        var pump = _silo.Client.GetGrain<IBasicGrain>("pump1");
        await pump.CreateAsync(new CreateTechnoInstanceCommandModel
        {
            DisplayName = "Pump 1",
            Description = "Feed pump",
            Attributes = { ["serial"] = "A-1" },
            Variables = { Var("x"), Var("y") },
            Handlers = { Def("limit_alarm", "x", ("hi.enable", "true"), ("hi.value", "80")) }
        });

        var projection = await pump.GetProjection();
        // Comparing tuples checks the three fields in one assert and reports all of them on
        // failure.
        Assert.Equal(("Pump 1", "Feed pump", "A-1"), (projection.DisplayName, projection.Description, projection.Attributes["serial"]));
        Assert.Equal(new[] { "x", "y" }, projection.Variables.Select(x => x.Name));
        Assert.Equal("limit_alarm", Assert.Single(projection.Handlers).HandlerKind);

        var details = await Registry.GetGrainDetailsByName("pump1");
        // The full type name is asserted, so renaming or moving the grain class breaks this test.
        Assert.Equal("Telvalor.Techno.TechnoGrains.Basic.BasicGrain", details!.GrainType);
        Assert.Contains(await _silo.Client.GetGrain<IHierarchyGrain>(Guid.Empty).GetDetails(), x => x.Name == "pump1");
        Assert.Contains(await _silo.Client.GetGrain<IDerivationGrain>(Guid.Empty).GetDetails(), x => x.Name == "pump1");

        // Even an empty command must be refused with "Grain already exists", so the existence
        // check cannot depend on the command's content; any exception type is accepted and only
        // the message is checked.
        var again = await Assert.ThrowsAnyAsync<Exception>(() => pump.CreateAsync(new CreateTechnoInstanceCommandModel()));
        Assert.Contains("Grain already exists", again.Message);
    }

    [Fact]
    public async Task UpdateRebuildsHandlersAndDeleteRemovesTheObject()
    {
        var grain = await Basic(_silo.Client, "upd1", new[] { Var("x") });
        // The update replaces the display name, the variables and the handlers; with max.raw 100
        // and max.eu 10, the expected 5 for a raw 50 fits a linear map from 0..100 onto 0..10.
        await grain.UpdateAsync(new UpdateTechnoCommandModel
        {
            DisplayName = "Updated",
            Variables = new() { Var("x"), Var("y") },
            Handlers = new() { Def("scaling", "y", ("max.raw", "100"), ("max.eu", "10")) }
        });

        Assert.Equal("Updated", (await grain.GetProjection()).DisplayName);
        // The registry's copy of the display name must follow the update as well.
        Assert.Equal("Updated", (await Registry.GetGrainDetailsByName("upd1"))!.DisplayName);
        await grain.SetVariableValue(new[] { Value("y", 50) });
        Assert.Equal(5, await grain.Number("y"));

        await grain.DeleteAsync();
        // After deletion the grain no longer answers with a projection, and the registry no longer
        // knows the name.
        await Assert.ThrowsAnyAsync<Exception>(() => grain.GetProjection());
        Assert.Null(await Registry.GetGrainDetailsByName("upd1"));
    }

    [Fact]
    public async Task ValidationRefusesUnknownHandlerKindsAndUndeclaredVariables()
    {
        // The exception must be FluentValidation's own type, and its message must name the unknown
        // kind.
        var unknownKind = await Assert.ThrowsAnyAsync<Exception>(() => Basic(_silo.Client, "val1", new[] { Var("x") }, Def("valve_alarm", "x")));
        Assert.IsType<ValidationException>(unknownKind);
        Assert.Contains("valve_alarm is not registered", unknownKind.Message);

        var undeclared = await Assert.ThrowsAnyAsync<Exception>(() => Basic(_silo.Client, "val1", new[] { Var("x") }, Def("io", "z")));
        Assert.Contains("undeclared variable z", undeclared.Message);

        // The name val1 can be created here only because both refused creations left no object
        // behind; otherwise this would fail with "Grain already exists".
        var grain = await Basic(_silo.Client, "val1", new[] { Var("x") });
        // y is declared neither by the creation nor by this update, so the update is refused.
        await Assert.ThrowsAnyAsync<Exception>(() => grain.UpdateAsync(new UpdateTechnoCommandModel
        {
            DisplayName = "val1",
            Handlers = new() { Def("io", "y") }
        }));
    }

    [Fact]
    public async Task ValuesAreStoredWithTimestampsAndPublished()
    {
        // The subscription is made before any value is set, so every message published for val2 is
        // captured.
        var published = await _silo.Listen<VariableMessage>("StockVariableStream", Guid.Empty);
        var grain = await Basic(_silo.Client, "val2", new[] { Var("x"), Var("y") });
        // Both timestamps of each stored state must be at or after this moment, which was taken
        // after creation.
        var before = DateTime.UtcNow;

        await grain.SetVariableValue(new[] { Value("x", 1.5), Value("y", 2) });

        var states = await grain.GetVariableStates();
        // States are sorted by name because the order GetVariableStates returns is not relied on.
        Assert.Equal(new[] { 1.5, 2 }, states.OrderBy(x => x.Name).Select(x => x.Value.NumericValue));
        Assert.All(states, x => Assert.True(x.ProcessedUtc >= before && x.OriginalUtc >= before));
        // An unknown variable gives null rather than an exception.
        Assert.Null(await grain.GetVariableState("unknown"));
        // Publishing is asynchronous, so the stream is polled; the stream is shared with other
        // tests, so only val2's messages are counted.
        await Eventually.True(() => Task.FromResult(published.Snapshot().Count(x => x.ObjectName == "val2") == 2), "both values are published");
    }

    [Fact]
    public async Task StatesRoundTripThroughStorage()
    {
        // A SimVariableDefinition with an offset and an attribute checks that the concrete subtype
        // and its extra fields survive storage.
        var grain = await Basic(_silo.Client, "store1", new[] { new SimVariableDefinition { Name = "s", AmplitudeOffset = 3, Attributes = { ["unit"] = "C" } } },
            Def("limit_alarm", "s", ("hi.enable", "true"), ("hi.value", "5")));
        // t is not declared, yet its text value is stored, as the read-back of t below shows.
        await grain.SetVariableValue(new[] { Value("s", 9), Text("t", "abc") });

        // The named memory store must use the JSON serializer, so the round trip goes through
        // JSON.
        var storage = _silo.SiloServices.GetRequiredService<IOptionsMonitor<MemoryGrainStorageOptions>>().Get("mainStateStore");
        Assert.IsType<JsonGrainStorageSerializer>(storage.GrainStorageSerializer);
        // A zero age deactivates idle grains, so the next call reactivates this grain from
        // storage.
        await _silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);

        var projection = await grain.GetProjection();
        var variable = Assert.IsType<SimVariableDefinition>(Assert.Single(projection.Variables));
        Assert.Equal((3d, "C"), (variable.AmplitudeOffset, variable.Attributes["unit"]));
        Assert.Equal(new Variant(9), (await grain.GetVariableState("s"))!.Value);
        Assert.Equal(new Variant("abc"), (await grain.GetVariableState("t"))!.Value);
        // The limit alarm must also come back after reactivation: 9 lies above hi.value 5.
        Assert.Single(await grain.GetActiveAlarms());
    }
}
