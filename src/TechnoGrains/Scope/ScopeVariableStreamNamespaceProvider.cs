/*
 * Ties the scope variable stream namespace to ScopeGrain, which uses the same constant for its
 * implicit subscription.
 */
using Telvalor.Techno.Contracts.Streams;

namespace Telvalor.Techno.TechnoGrains.Scope;

public class ScopeVariableStreamNamespaceProvider : IVariableStreamNamespaceProvider
{
    public const string ScopeVariableStreamNamespace = "ScopeVariableStream";
    public Type GrainType => typeof(ScopeGrain);
    public string VariableStreamNamespace => ScopeVariableStreamNamespace;
}
