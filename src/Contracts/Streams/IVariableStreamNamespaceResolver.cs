/*
 * Maps a grain type name to the stream namespace its routed values arrive on.
 */
namespace Telvalor.Techno.Contracts.Streams;

public interface IVariableStreamNamespaceResolver
{
    string GetNamespace(string grainType);
}
