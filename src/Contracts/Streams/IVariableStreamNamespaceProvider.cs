namespace Telvalor.Techno.Contracts.Streams;

/// <summary>
/// The stream namespace on which a grain class receives its routed values.
/// </summary>
public interface IVariableStreamNamespaceProvider
{
    Type GrainType { get; }
    string VariableStreamNamespace { get; }
}
