/*
 * Integration tests for object kinds other than the basic one, run against the shared silo. Scopes
 * hold members, refuse cycles and pass their members' alarms up to parent scopes. The simulator
 * feeds offset sine values on a schedule that its stored state keeps across deactivation.
 * Templates create instances that follow template updates, the kind resolver lists the registered
 * kinds, and io handlers route values between objects. Grains are driven through the cluster
 * client, and effects that travel asynchronously are awaited with Eventually.
 */
using Microsoft.Extensions.DependencyInjection;
using Orleans.Runtime;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Exceptions;
using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Contracts.Scope;
using Telvalor.Techno.Contracts.Simulator;
using Telvalor.Techno.Contracts.Simulator.CommandModels;
using Telvalor.Techno.Contracts.Template;
using Telvalor.Techno.Contracts.Derivation;
using Telvalor.Techno.Contracts.Variable;
using Telvalor.Techno.TechnoGrains.Scope;
using static Telvalor.Techno.Tests.Make;

namespace Telvalor.Techno.Tests;

[Collection("silo")]
public class ObjectKindTests
{
    private readonly SiloFixture _silo;

    public ObjectKindTests(SiloFixture silo) => _silo = silo;

    /// <summary>
    /// The hierarchy is a single grain keyed by Guid.Empty.
    /// </summary>
    private IHierarchyGrain Hierarchy => _silo.Client.GetGrain<IHierarchyGrain>(Guid.Empty);

    /// <summary>
    /// Creates and returns a scope grain whose key and display name are both name.
    /// </summary>
    private async Task<IScopeGrain> Scope(string name)
    {
        var scope = _silo.Client.GetGrain<IScopeGrain>(name);
        await scope.CreateAsync(new CreateTechnoInstanceCommandModel { DisplayName = name });
        return scope;
    }

    [Fact]
    public async Task ScopeHoldsMembersAndRefusesCycles()
    {
        await Basic(_silo.Client, "sc_pump1", new[] { Var("x") });
        await Basic(_silo.Client, "sc_pump2", new[] { Var("x") });
        var area = await Scope("sc_area1");
        var plant = await Scope("sc_plant");
        var other = await Scope("sc_area2");

        await area.AddMembers(new[] { "sc_pump1", "sc_pump2" });
        // Adding a member twice has no effect: the list below holds each pump once.
        await area.AddMembers(new[] { "sc_pump2" });
        await plant.AddMembers(new[] { "sc_area1" });
        Assert.Equal(new[] { "sc_pump1", "sc_pump2" }, (await area.GetMembers()).Order());
        Assert.Equal("sc_area1", (await Hierarchy.GetParent("sc_pump1"))!.Name);
        // Ancestors come root first, so the nearest parent is last.
        Assert.Equal(new[] { "sc_plant", "sc_area1" }, await Hierarchy.GetAncestorNames("sc_pump1"));

        // Adding the scope to itself, adding its own parent, or a batch with an unknown name each
        // throw; the unchanged member list of sc_plant shows the rejected cycle left the existing
        // link in place.
        await Assert.ThrowsAsync<ScopeHierarchyException>(() => area.AddMembers(new[] { "sc_area1" }));
        await Assert.ThrowsAsync<ScopeHierarchyException>(() => area.AddMembers(new[] { "sc_plant" }));
        await Assert.ThrowsAsync<ScopeHierarchyException>(() => area.AddMembers(new[] { "sc_pump1", "nobody" }));
        Assert.Equal(new[] { "sc_area1" }, await plant.GetMembers());

        // A member has one parent: adding sc_pump1 to sc_area2 removes it from sc_area1.
        await other.AddMembers(new[] { "sc_pump1" });
        Assert.Equal(new[] { "sc_pump2" }, await area.GetMembers());
        Assert.Equal("sc_area2", (await Hierarchy.GetParent("sc_pump1"))!.Name);

        // Deactivating everything first makes RemoveMember run on a reloaded scope, so membership
        // must survive reactivation.
        await _silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
        await area.RemoveMember(new[] { "sc_pump2" });
        Assert.Empty(await area.GetMembers());
        Assert.Null(await Hierarchy.GetParent("sc_pump2"));
    }

    [Fact]
    public async Task MemberAlarmsAreActiveOnTheScopeAndItsParent()
    {
        // Limit alarm on x with a high limit of 80 and a change alarm on y; the pump sits two
        // levels below al_plant.
        var pump = await Basic(_silo.Client, "al_pump", new[] { Var("x"), Var("y") },
            Def("limit_alarm", "x", ("hi.enable", "true"), ("hi.value", "80")), Def("change_alarm", "y"));
        var area = await Scope("al_area");
        var plant = await Scope("al_plant");
        await area.AddMembers(new[] { "al_pump" });
        await plant.AddMembers(new[] { "al_area" });

        await pump.SetVariableValue(new[] { Value("y", 1) });
        await pump.SetVariableValue(new[] { Value("x", 85) });
        // Exactly one active alarm is expected after y = 1 and x = 85; the parent scope is polled
        // because alarms reach it asynchronously.
        await Eventually.True(async () => (await plant.GetActiveAlarms()).Count == 1, "the parent scope sees the alarm");
        var alarm = Assert.Single(await area.GetActiveAlarms());
        // The scope re-emits the alarm under its own name and keeps the pump as its source.
        Assert.Equal(("al_area", "al_pump"), (alarm.EmitterTechnoName, alarm.SourceTechnoName));
        // The scope also exposes its alarm count as a variable.
        Assert.Equal(1, await area.Number(ScopeState.ActiveAlarmsCountVarName));

        // 70 is below the limit of 80, so the alarm clears on both scope levels.
        await pump.SetVariableValue(new[] { Value("x", 70) });
        await Eventually.True(async () => (await plant.GetActiveAlarms()).Count == 0, "the clear reaches the parent scope");
        Assert.Empty(await area.GetActiveAlarms());
        Assert.Equal(0, await area.Number(ScopeState.ActiveAlarmsCountVarName));
    }

    [Fact]
    public async Task SimulatorFeedsOffsetValuesUntilDisabled()
    {
        var simulator = _silo.Client.GetGrain<ISimulatorGrain>("sim1");
        // A sine of amplitude 10 and period 60 s, sampled every second, with offsets 100 for a and
        // 200 for b.
        await simulator.CreateAsync(new CreateSimulatorCommandModel
        {
            DisplayName = "sim1",
            Simulator = new SineSimulator(10, TimeSpan.FromSeconds(60)),
            Enabled = true,
            Sample = TimeSpan.FromSeconds(1),
            Variables = { new SimVariableDefinition { Name = "a", AmplitudeOffset = 100 }, new SimVariableDefinition { Name = "b", AmplitudeOffset = 200 } }
        });

        await Eventually.True(async () => (await simulator.GetVariableStates()).Count == 2, "both variables are fed");
        var first = await simulator.GetVariableState("a");
        // b minus a must equal 200 − 100 = 100 to six decimal places, so both variables are
        // expected to take the same sine value within a sample.
        Assert.Equal(100, (await simulator.Number("b"))!.Value - first!.Value.NumericValue, 6);
        // A later OriginalUtc shows the 1 s schedule is running.
        await Eventually.True(async () => (await simulator.GetVariableState("a"))!.OriginalUtc > first.OriginalUtc, "a second sample comes");

        await simulator.UpdateAsync(new UpdateSimulatorCommandModel { DisplayName = "sim1", Enabled = false });
        // After disabling, no new sample may arrive within 1.5 s, which is longer than the 1 s
        // sample period.
        var stopped = (await simulator.GetVariableState("a"))!.OriginalUtc;
        await Task.Delay(1500);
        Assert.Equal(stopped, (await simulator.GetVariableState("a"))!.OriginalUtc);
        // Deactivation makes GetProjection come from stored state, which must keep Enabled = false
        // and an equal SineSimulator.
        await _silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
        var stored = Assert.IsType<SimulatorProjection>(await simulator.GetProjection());
        Assert.Equal((false, new SineSimulator(10, TimeSpan.FromSeconds(60))), (stored.Enabled, stored.Simulator));

        // Re-enabled with a 200 ms period; polling every 50 ms for 1.5 s could see about seven
        // distinct sample times, and at least 4 are required.
        await simulator.UpdateAsync(new UpdateSimulatorCommandModel { DisplayName = "sim1", Enabled = true, Sample = TimeSpan.FromMilliseconds(200) });
        var samples = new HashSet<DateTime>();
        var until = DateTime.UtcNow.AddSeconds(1.5);
        while (DateTime.UtcNow < until)
        {
            samples.Add((await simulator.GetVariableState("a"))!.OriginalUtc);
            await Task.Delay(50);
        }

        Assert.True(samples.Count >= 4, $"{samples.Count} samples in 1.5 s");
        await _silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
        await simulator.DeleteAsync();
        // After deactivation and delete, no reminder named ping is left for the grain, so a
        // deleted simulator is not woken again.
        Assert.Null(await _silo.SiloServices.GetRequiredService<IReminderTable>().ReadRow(simulator.GetGrainId(), "ping"));
    }

    [Fact]
    public async Task TemplateInstancesCarryAndFollowTheTemplate()
    {
        var template = _silo.Client.GetGrain<ITemplateGrain>("pumpT");
        await template.CreateAsync(new CreateTemplateTechnoCommandModel
        {
            DisplayName = "Pump template",
            Kind = "base",
            Variables = { Var("x") },
            Handlers = { Def("limit_alarm", "x", ("hi.enable", "true"), ("hi.value", "80")) }
        });

        // Creating an instance from a template that was never created throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _silo.Client.GetGrain<ITemplateGrain>("noT").CreateInstanceAsync("pump8", new CreateTechnoInstanceCommandModel()));
        var instance = await template.CreateInstanceAsync("pump9", new CreateTechnoInstanceCommandModel());
        var projection = await instance.GetProjection();
        // The instance takes its key as display name and records its parent template; x arrives as
        // a templated variable.
        Assert.Equal(("pump9", "pumpT"), (projection.DisplayName, projection.ParentTemplate));
        Assert.Equal("x", Assert.Single(projection.TemplatedVariables).Name);
        await instance.SetVariableValue(new[] { Value("x", 85) });
        // The template's limit handler is active on the instance, since 85 exceeds 80.
        Assert.Single(await instance.GetActiveAlarms());
        // The derivation grain lists instances by template name.
        Assert.Equal(new[] { "pump9" }, (await _silo.Client.GetGrain<IDerivationGrain>(Guid.Empty).GetDerivedByTemplateName("pumpT")).Select(x => x.Name));

        await template.UpdateAsync(new UpdateTechnoCommandModel { DisplayName = "Pump template", Variables = new() { Var("x"), Var("z") } });
        // Adding z to the template reaches the instance asynchronously.
        await Eventually.True(async () => (await instance.GetProjection()).TemplatedVariables.Count == 2, "the update reaches the instance");

        // A template of an unregistered kind fails validation.
        var valve = await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => _silo.Client.GetGrain<ITemplateGrain>("valveT")
            .CreateAsync(new CreateTemplateTechnoCommandModel { Kind = "valve" }));
        Assert.Contains("Techno kind valve is not registered", valve.Message);

        await template.DeleteAsync();
        // After delete, the template's projection can no longer be read.
        await Assert.ThrowsAnyAsync<Exception>(() => template.GetProjection());
    }

    [Fact]
    public async Task KindResolverKnowsBaseAndScope()
    {
        var resolver = _silo.Client.GetGrain<ITechnoGrainKindResolverGrain>(Guid.Empty);
        Assert.Equal(new[] { "base", "scope" }, (await resolver.GetAllRegisteredKinds()).Order());
        // Only base and scope are registered, and the lookup ignores case: Scope resolves like
        // scope.
        Assert.Equal(typeof(IScopeGrain), await resolver.GetGrainInterfaceForKind("Scope"));
        Assert.Null(await resolver.GetGrainInterfaceForKind("valve"));
    }

    [Fact]
    public async Task RoutedValuesReachTheReadingObject()
    {
        var source = await Basic(_silo.Client, "rt_pump1", new[] { Var("out") });
        // lost reads from an object that does not exist and must never get a state.
        var reader = await Basic(_silo.Client, "rt_pump2", new[] { Var("in"), Var("lost") },
            Def("io", "in", ("readfrom", "rt_pump1.out")),
            Def("io", "lost", ("readfrom", "nobody.out")));

        // The same settling delay as in the historian test, before the first value is sent.
        await Task.Delay(300);
        await source.SetVariableValue(new[] { Value("out", 42) });
        await Eventually.True(async () => await reader.Number("in") == 42, "pump2.in follows pump1.out");
        Assert.Null(await reader.GetVariableState("lost"));

        // After the source is deleted and recreated under the same name, the reader keeps 42 and
        // does not receive 7 within 1.5 s, so the route is not rebuilt to the new object.
        await source.DeleteAsync();
        await Task.Delay(300);
        var again = await Basic(_silo.Client, "rt_pump1", new[] { Var("out") });
        await again.SetVariableValue(new[] { Value("out", 7) });
        await Task.Delay(1500);
        Assert.Equal(42, await reader.Number("in"));
    }
}
