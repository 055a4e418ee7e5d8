using Telvalor.Techno.Contracts.Streams;

namespace Telvalor.Techno.TechnoGrains.Simulator;

public class SimulatorVariableStreamNamespaceProvider : IVariableStreamNamespaceProvider
{
    /// <summary>
    /// Must match the literal in SimulatorGrain's stream subscription attribute and the one used
    /// when initializing handlers; a rename has to update all three.
    /// </summary>
    public const string SimulatorVariableStreamNamespace = "SimulatorVariableStream";

    public Type GrainType => typeof(SimulatorGrain);
    public string VariableStreamNamespace => SimulatorVariableStreamNamespace;
}
