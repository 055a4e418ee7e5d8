/*
 * A plain settings bag for an optional read source and a signal quality check with its band and
 * comparison variant.
 */
using FluentValidation;

namespace Telvalor.Techno.Handler.IoHandler;

public sealed class IoDefinition
{
    public bool EnableReadFrom { get; set; }

    public string? ReadFrom { get; set; }
    
    public bool EnableQualityCheck { get; set; }

    public long SignalQualityBand { get; set; }

    public string? ComparisonVariant { get; set; }
}
