using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Contracts.Simulator.CommandModels;

/// <summary>
/// A null simulator field keeps the stored value.
/// </summary>
[GenerateSerializer]
public record UpdateSimulatorCommandModel : UpdateTechnoCommandModel
{
    [Id(0)] public ISimulate? Simulator { get; init; }
    [Id(1)] public bool? Enabled { get; init; }
    [Id(2)] public TimeSpan? Sample { get; init; }
}
