/*
 * Holds the settings of a deviation alarm around a target value. It has separate major and minor
 * limits, each with an enable flag, tolerance, message and priority, plus value and time
 * deadbands.
 */
namespace Telvalor.Techno.Handler.DeviationAlarm;

public sealed class DeviationAlarmDefinition
{
    public class Limit
    {
        public bool Enable { get; set; }
        public double Tolerance { get; set; }
        public string? Message { get; set; }
        public long Priority { get; set; } = 500;
    }
    
    public Limit Major { get; set; } = new();
    public Limit Minor { get; set; } = new();
    
    public double ValueDeadband { get; set; }
    public TimeSpan TimeDeadband { get; set; }
    
    public double Target { get; set; }
}
