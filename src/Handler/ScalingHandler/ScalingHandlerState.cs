/*
 * Holds the last accepted output, which stays null until the first numeric value.
 */
namespace Telvalor.Techno.Handler.ScalingHandler;

public sealed class ScalingHandlerState
{
    public double? LastValue { get; set; }
}
