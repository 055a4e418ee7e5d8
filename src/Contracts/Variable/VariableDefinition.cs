namespace Telvalor.Techno.Contracts.Variable;

/// <summary>
/// A variable of an object; IsHistorize sends its values to the history database.
/// </summary>
[GenerateSerializer]
public class VariableDefinition
{
    public VariableDefinition()
    {
    }

    public VariableDefinition(string name, string displayName, VariableKind kind)
    {
        Name = name;
        DisplayName = displayName;
        Kind = kind;
    }

    [Id(0)] public string Name { get; set; } = string.Empty;
    [Id(1)] public string DisplayName { get; set; } = string.Empty;
    [Id(2)] public VariableKind Kind { get; set; }
    [Id(3)] public bool IsHistorize { get; set; }
    [Id(4)] public Dictionary<string, string> Attributes { get; set; } = new();
}
