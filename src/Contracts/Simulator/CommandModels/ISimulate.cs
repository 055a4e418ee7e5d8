namespace Telvalor.Techno.Contracts.Simulator.CommandModels;

/// <summary>
/// Generates a simulator's value for the time elapsed since the simulation started.
/// </summary>
public interface ISimulate
{
    Task<double> GetNextDouble(TimeSpan elapsed);
}
