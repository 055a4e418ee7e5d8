using Telvalor.Techno.Contracts.Streams;

namespace Telvalor.Techno.TechnoGrains.Simulator;

public class SimulatorVariableStreamNamespaceProvider : IVariableStreamNamespaceProvider
{
    /// <summary>
    /// Also used by SimulatorGrain's stream subscription attribute and when initializing its
    /// handlers.
    /// </summary>
    public const string SimulatorVariableStreamNamespace = "SimulatorVariableStream";

    public Type GrainType => typeof(SimulatorGrain);
    public string VariableStreamNamespace => SimulatorVariableStreamNamespace;
}
