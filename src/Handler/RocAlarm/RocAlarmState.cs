/*
 * Per-direction memory for the rate alarm: a null LastValue means no baseline yet, and AlarmId
 * links a Clear to its Set.
 */
using System;

namespace Telvalor.Techno.Handler.RocAlarm;

public sealed class RocAlarmState
{
    public class Level
    {
        public bool Active { get; set; }
        public Guid AlarmId { get; set; }
        public double? LastValue { get; set; }
        public DateTime LastTime { get; set; }
    }

    public Level Up { get; set; } = new();
    public Level Down { get; set; } = new();
}
