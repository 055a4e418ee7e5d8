/*
 * Turns numeric variable values into alarms: each accepted value is published as an AlarmMessage
 * on the shared AlarmStream and reported back as an AlarmResult. An optional value deadband,
 * tracked in ChangeAlarmState, suppresses values too close to the last accepted one and emits a
 * state change when the reference moves.
 */
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;
using System;
using System.Collections.Generic;

namespace Telvalor.Techno.Handler.ChangeAlarm;

public sealed class ChangeAlarmHandler : AbstractHandler<ChangeAlarmDefinition, ChangeAlarmState>
{
    public const string Kind = "change_alarm";
    public const string ValuePlaceholder = "$value";
    
    /// <summary>
    /// Defaults: enabled, zero deadband, and a message whose $value token is replaced by the
    /// incoming value.
    /// </summary>
    public static HandlerParam[] Params =
    {
        BoolParam("enable", "true"),
        DoubleParam("valuedeadband", "0"),
        StringParam("message", "Variable value changed to $value")
    };

    public override string HandlerKind => Kind;
    public override HandlerParam[] HandlerParams => Params;
    public override int HandlerPriority => 100;

    public ChangeAlarmHandler()
    {
        VariableName = null;
    }

    protected override bool ValidateInternal(ChangeAlarmDefinition definition)
    {
        return true;
    }

    public override async IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(ProcessingVariableValue value)
    {
        if (!_definition.Enable) yield break;

        // Non-numeric values produce no result at all, even when enabled.
        if (!value.ActualValue.TryGetNumericValue(out var doubleValue))
        {
            yield break;
        }
        
        // check deadband
        if (_definition.ValueDeadband != 0d)
        {
            // The first numeric value sets the reference and still goes on to raise an alarm.
            if (_state.LastValue == null)
            {
                _state.LastValue = doubleValue;
                // raise alarm state changed result
                yield return StateChangedResult;
            }
            else if (Math.Abs(doubleValue - _state.LastValue.Value) < _definition.ValueDeadband)
            {
                // Example with deadband 5 and reference 10: value 13 differs by 3 and stops here;
                // value 16 differs by 6 and alarms.
                yield break;
            }
            else
            {
                // A value beyond the deadband is the new reference for the next comparison.
                _state.LastValue = doubleValue;
                yield return StateChangedResult;
            }
        }

        // Reached with a zero deadband for every numeric value, otherwise only for first or
        // out-of-band values.
        var alarmsStream = StreamProvider.GetStream<AlarmMessage>(
            Orleans.Runtime.StreamId.Create("AlarmStream", Guid.Empty));

        var message = _definition.Message.Replace(ValuePlaceholder, value.ActualValue.GetStringRepresentation());

        var alarmMessage = new AlarmMessage
        {
            AlarmId = Guid.NewGuid(),
            VariableName = value.Name,
            AlarmKind = AlarmMessage.Kind.VariableValue,
            SourceTechnoName = TechnoObjectName,
            EmitterTechnoName = TechnoObjectName,
            When = DateTime.UtcNow,
            Message = message,
            Priority = 500,
        };

        await alarmsStream.OnNextAsync(alarmMessage);

        // raise alarm result
        yield return new AlarmResult(alarmMessage);
    }
}
