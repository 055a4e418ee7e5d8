using FluentValidation;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Basic;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Derivation;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Contracts.ProjectRegistry;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Tests;

[Collection("silo")]
public class BasicObjectTests
{
    private readonly SiloFixture _silo;

    public BasicObjectTests(SiloFixture silo) => _silo = silo;

    [Fact]
    public async Task CreatedObjectIsProjectedRegisteredAndRefusedTwice()
    {
        var pump = _silo.Client.GetGrain<IBasicGrain>("pump1");
        await pump.CreateAsync(new CreateTechnoInstanceCommandModel
        {
            DisplayName = "Pump 1",
            Variables = { new VariableDefinition("x", "X", VariableKind.Number) }
        });

        var projection = await pump.GetProjection();
        Assert.Equal("Pump 1", projection.DisplayName);
        Assert.Equal("x", Assert.Single(projection.Variables).Name);

        var details = await _silo.Client.GetGrain<IProjectRegistryGrain>(Guid.Empty).GetGrainDetailsByName("pump1");
        Assert.Equal("Telvalor.Techno.TechnoGrains.Basic.BasicGrain", details!.GrainType);
        Assert.Contains(await _silo.Client.GetGrain<IHierarchyGrain>(Guid.Empty).GetDetails(), x => x.Name == "pump1");
        Assert.Contains(await _silo.Client.GetGrain<IDerivationGrain>(Guid.Empty).GetDetails(), x => x.Name == "pump1");

        var again = await Assert.ThrowsAnyAsync<Exception>(() => pump.CreateAsync(new CreateTechnoInstanceCommandModel()));
        Assert.Contains("Grain already exists", again.Message);
    }
}
