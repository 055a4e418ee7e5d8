/*
 * A value written by hand to a variable through SetVariableValue, with its own original timestamp
 * and quality.
 */
namespace Telvalor.Techno.Contracts.Exchange;

[GenerateSerializer]
public class ManualVariableValue
{
    [Id(0)] public string Name { get; set; } = string.Empty;
    [Id(1)] public DateTime OriginalUtc { get; set; }
    [Id(2)] public long Quality { get; set; }
    [Id(3)] public Variant Value { get; set; } = null!;
}
