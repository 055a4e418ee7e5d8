/*
 * Adds to ITechnoGrain the live side of an object: creation from a command, current variable
 * states, active alarms and manual value writes.
 */
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts;

/// <summary>
/// A technical object that holds live variable values.
/// </summary>
public interface ITechnoInstanceGrain : ITechnoGrain
{
    Task CreateAsync(CreateTechnoInstanceCommandModel createCommand);
    Task<IReadOnlyCollection<VariableState>> GetVariableStates();
    Task<VariableState?> GetVariableState(string variableName);
    Task<IReadOnlyCollection<AlarmMessage>> GetActiveAlarms();
    /// <summary>
    /// Takes a batch, so several variables can be written in one call.
    /// </summary>
    Task SetVariableValue(IReadOnlyCollection<ManualVariableValue> values);
}
