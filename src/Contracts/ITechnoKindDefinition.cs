namespace Telvalor.Techno.Contracts;

/// <summary>
/// Names a kind of technical object ("base", "scope") and the grain interface that implements it.
/// </summary>
public interface ITechnoKindDefinition
{
    string Kind { get; }
    Type ObjectType { get; }
}
