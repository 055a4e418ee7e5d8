/*
 * Settings the scaling handler reads: deadband, raw and EU values for both range ends, conversion
 * mode, clamping and rounding.
 */
namespace Telvalor.Techno.Handler.ScalingHandler;

public sealed class ScalingHandlerDefinition
{
    public class Range
    {
        public double Raw { get; set; }
        public double Eu { get; set; }
        public double EuExt { get; set; }
    }

    public double ValueDeadband { get; set; }

    public bool EnableScaling { get; set; }
    /// <summary>
    /// Max and Min start non-null, while ConversionMode stays null unless it is assigned.
    /// </summary>
    public Range Max { get; set; }= new Range();
    public Range Min { get; set; }= new Range();
    public string ConversionMode { get; set; }
    public bool ClampToEu { get; set; }

    public bool EnableRounding { get; set; }
    /// <summary>
    /// Held as long but validated to 0 to 15 when rounding is enabled.
    /// </summary>
    public long DecimalDigits { get; set; }

}
