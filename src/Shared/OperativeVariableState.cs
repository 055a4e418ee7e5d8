/*
 * The last value of one variable in the operative state, with its original and processing times
 * and quality.
 */
using Telvalor.Techno.Contracts;

namespace Telvalor.Techno.Shared;

[GenerateSerializer]
public class OperativeVariableState
{
    [Id(0)] public string Name { get; set; } = string.Empty;
    [Id(1)] public DateTime OriginalUtc { get; set; }
    [Id(2)] public DateTime ProcessedUtc { get; set; }
    [Id(3)] public long Quality { get; set; }
    [Id(4)] public Variant Value { get; set; } = null!;
}
