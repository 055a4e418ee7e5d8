namespace Telvalor.Techno.Contracts.Exchange;

/// <summary>
/// A processed value of an object's variable; SipHash is the hash of object and variable name.
/// </summary>
[GenerateSerializer]
public class VariableMessage
{
    [Id(0)] public ulong SipHash { get; set; }
    [Id(1)] public string ObjectName { get; set; } = string.Empty;
    [Id(2)] public string VariableName { get; set; } = string.Empty;
    [Id(3)] public DateTime OriginalUtc { get; set; }
    [Id(4)] public DateTime ProcessedUtc { get; set; }
    [Id(5)] public long Quality { get; set; }
    [Id(6)] public Variant Value { get; set; } = null!;
    [Id(7)] public bool IsDeleted { get; set; }
}
