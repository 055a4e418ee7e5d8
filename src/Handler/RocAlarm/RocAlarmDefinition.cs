/*
 * Plain settings holder: a period text that ChangesPerTyped maps to an enum, and separate upper
 * and lower limits, each with an enable flag, value, message and priority.
 */
namespace Telvalor.Techno.Handler.RocAlarm;

public sealed class RocAlarmDefinition
{
    public enum ChagesPerEnum
    {
        Sec,
        Min,
        Hour,
        Day,
    }
    
    public class Limit
    {
        public bool Enable { get; set; }
        public double Value { get; set; }
        public string Message { get; set; }
        public long Priority { get; set; } = 500;
    }

    public string ChangesPer { get; set; }

    public ChagesPerEnum ChangesPerTyped
    {
        get {
            // Matching is case-sensitive, so only these exact lowercase strings map; anything
            // else, including null, throws on every read.
            return ChangesPer switch
            {
                "sec" => ChagesPerEnum.Sec,
                "min" => ChagesPerEnum.Min,
                "hour" => ChagesPerEnum.Hour,
                "day" => ChagesPerEnum.Day,
                _ => throw new ArgumentException("bad changesper type value")
            };
        }
    }

    public Limit Up { get; set; } = new Limit();
    public Limit Down { get; set; } = new Limit();
}
