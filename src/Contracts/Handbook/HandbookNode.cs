namespace Telvalor.Techno.Contracts.Handbook;

/// <summary>
/// A handbook, or a node of one: a name, a value and child nodes.
/// </summary>
[GenerateSerializer]
public record HandbookNode(string Name, string Value, List<HandbookNode> Children);
