/*
 * Deadband reference; null until a first value under nonzero deadband.
 */
namespace Telvalor.Techno.Handler.ChangeAlarm;

public sealed class ChangeAlarmState
{
    public double? LastValue { get; set; }
}
