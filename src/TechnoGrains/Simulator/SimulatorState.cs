/*
 * Persisted simulator instance: the shared techno fields plus whether generation runs, the
 * simulator source and the sampling period.
 */
using Orleans;
using Telvalor.Techno.Contracts.Simulator.CommandModels;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.TechnoGrains.Simulator;
[GenerateSerializer(GenerateFieldIds = GenerateFieldIds.PublicProperties)]
public class SimulatorState : TechnoState
{
    public bool Enabled { get; set; }
    public ISimulate? Simulator { get; set; }
    public TimeSpan Sample { get; set; }
}
