namespace Telvalor.Techno.Contracts.Variable;

/// <summary>
/// A variable that the object kind itself defines and sets.
/// </summary>
[GenerateSerializer]
public class EmbeddedVariableDefinition : VariableDefinition
{
    public EmbeddedVariableDefinition(string name, string displayName, VariableKind kind)
        : base(name, displayName, kind)
    {
    }
}
