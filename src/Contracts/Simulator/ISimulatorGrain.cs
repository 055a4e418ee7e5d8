namespace Telvalor.Techno.Contracts.Simulator;

/// <summary>
/// An object whose SimVariableDefinition variables a simulator feeds every Sample while Enabled.
/// </summary>
public interface ISimulatorGrain : ITechnoInstanceGrain, IRemindable
{
}
