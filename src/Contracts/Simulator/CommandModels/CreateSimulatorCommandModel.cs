/*
 * Creation command for a simulator object, adding the generator, an on/off switch and the sample
 * interval to the common creation fields.
 */
using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Contracts.Simulator.CommandModels;

[GenerateSerializer]
public record CreateSimulatorCommandModel : CreateTechnoInstanceCommandModel
{
    [Id(0)] public ISimulate? Simulator { get; init; }
    [Id(1)] public bool Enabled { get; init; }
    [Id(2)] public TimeSpan Sample { get; init; }
}
