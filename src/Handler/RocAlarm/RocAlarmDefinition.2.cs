namespace Telvalor.Techno.Handler.RocAlarm;

public sealed class RocAlarmDefinition
{
    public string ChangesPer {
        // Sec is written as null, and null or an unparseable text reads back as Sec. Parsing
        // ignores case, so "min" gives Min.
        get => ChangesPerTyped == ChagesPerEnum.Sec ? null : ChangesPerTyped.ToString();
        set => ChangesPerTyped = value == null ? ChagesPerEnum.Sec : Enum.TryParse(value, true, out ChagesPerEnum changesPerTyped) ? changesPerTyped : ChagesPerEnum.Sec;
    }
    public ChagesPerEnum ChangesPerTyped { get; set; }

    public Limit Up { get; set; } = new();

    public Limit Down { get; set; } = new();

    public class Limit
    {
        public bool Enable { get; set; }
        public double Value { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Cast to int when an alarm is sent, so values outside the int range do not survive.
        /// </summary>
        public long Priority { get; set; } = 500L;
    }

    public enum ChagesPerEnum {
        Sec,
        Min,
        Hour,
        Day
    }
}
