/*
 * A mutable holder for an enable flag, a numeric deadband and an optional message, with no logic
 * of its own.
 */
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;

namespace Telvalor.Techno.Handler.ChangeAlarm;

public sealed class ChangeAlarmDefinition
{
    public bool Enable { get; set; }
    public double ValueDeadband { get; set; }
    public string? Message { get; set; }
}
