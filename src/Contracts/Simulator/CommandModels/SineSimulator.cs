/*
 * Stateless sine generator: the value depends only on elapsed time, so it repeats every Period.
 */
namespace Telvalor.Techno.Contracts.Simulator.CommandModels;

/// <summary>
/// Amplitude * sin(2 * pi * elapsed / Period).
/// </summary>
[GenerateSerializer]
public record SineSimulator(double Amplitude, TimeSpan Period) : ISimulate
{
    /// <summary>
    /// Example: Amplitude 10, Period 60 s, elapsed 15 s gives 10 * sin(pi / 2) = 10; a zero Period
    /// divides by zero in doubles and yields NaN, not an exception.
    /// </summary>
    public Task<double> GetNextDouble(TimeSpan elapsed)
        => Task.FromResult(Amplitude * Math.Sin(2 * Math.PI * elapsed.TotalSeconds / Period.TotalSeconds));
}
