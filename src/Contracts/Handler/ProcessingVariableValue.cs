namespace Telvalor.Techno.Contracts.Handler;

/// <summary>
/// A value on its way through the handlers of its variable; handlers may replace ActualValue.
/// </summary>
public class ProcessingVariableValue
{
    public string Name { get; set; } = string.Empty;
    public DateTime OriginalUtc { get; set; }
    public DateTime ProcessedUtc { get; set; }
    public long Quality { get; set; }
    public Variant OriginalValue { get; set; } = null!;
    public Variant ActualValue { get; set; } = null!;
    public bool IsPersistenceNeeded { get; set; }
}
