/*
 * Declares the per-object service that builds variable handlers from an object's stored definition
 * and operative state, accepts manual and embedded values, and reports variable states.
 */
using Orleans.Runtime;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Shared;

/// <summary>
/// The handlers and live values of one object grain.
/// </summary>
public interface IInstanceVariableHandlerProvider
{
    /// <summary>
    /// The definition state comes through a delegate while the operative state is passed directly.
    /// </summary>
    Task Initialize<TState>(Func<IPersistentState<TState>> getState, IPersistentState<TechnoOperativeState> opState,
        string variableStreamNamespace) where TState : TechnoState;

    Task RebuildVariableHandlersAsync();
    Task SetVariableValue(IReadOnlyCollection<ManualVariableValue> values);
    Task SetEmbeddedVariableValues(string name, Variant value);
    Task<IReadOnlyCollection<VariableState>> GetVariableStates();
    Task<VariableState?> GetVariableState(string variableName);
    Task UninitializeAsync();
}
