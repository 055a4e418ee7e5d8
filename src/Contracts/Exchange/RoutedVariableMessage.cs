namespace Telvalor.Techno.Contracts.Exchange;

/// <summary>
/// A value routed to a variable of the object whose stream carries it.
/// </summary>
[GenerateSerializer]
public class RoutedVariableMessage
{
    [Id(0)] public string VariableName { get; set; } = string.Empty;
    [Id(1)] public DateTime OriginalUtc { get; set; }
    [Id(2)] public DateTime ProcessedUtc { get; set; }
    [Id(3)] public long Quality { get; set; }
    [Id(4)] public Variant Value { get; set; } = null!;
}
