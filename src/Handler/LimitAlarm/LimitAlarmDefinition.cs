/*
 * Holds the settings for a high and a low limit alarm: each limit's switch, threshold, message and
 * priority, plus value and time deadbands.
 */
namespace Telvalor.Techno.Handler.LimitAlarm;

public sealed class LimitAlarmDefinition
{
    public Limit Hi { get; set; } = new();
    public Limit Lo { get; set; } = new();

    public double ValueDeadband { get; set; }
    public TimeSpan TimeDeadband { get; set; }

    public class Limit
    {
        public bool Enable { get; set; }
        public double Value { get; set; }
        public string Message { get; set; }
        public long Priority { get; set; } = 500L;
    }
}
