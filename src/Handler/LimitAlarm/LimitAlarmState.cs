/*
 * Holds per-limit alarm state: whether the high or low alarm is raised, plus the id its on and off
 * messages share.
 */
using System;
using FluentValidation;

namespace Telvalor.Techno.Handler.LimitAlarm;

public sealed class LimitAlarmState
{
    public Level Hi { get; set; } = new Level();

    public Level Lo { get; set; } = new Level();

    #region Sub Types
    public class Level
    {
        public bool Active { get; set; }

        public Guid AlarmId { get; set; }
    }
    #endregion
}
