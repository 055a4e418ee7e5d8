/*
 * Pairs BasicGrain with the stream namespace constant that its implicit subscription attribute
 * also uses.
 */
using Telvalor.Techno.Contracts.Streams;

namespace Telvalor.Techno.TechnoGrains.Basic;

public class BasicVariableStreamNamespaceProvider : IVariableStreamNamespaceProvider
{
    public const string BasicVariableStreamNamespace = "BasicVariableStream";

    public Type GrainType => typeof(BasicGrain);
    public string VariableStreamNamespace => BasicVariableStreamNamespace;
}
