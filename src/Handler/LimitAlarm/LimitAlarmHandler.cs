/*
 * Raises and clears high and low limit alarms for one numeric variable value at a time.
 * ProcessVariableValue runs ProcessLimit for the high limit, then for the low limit. Each run
 * reads and mutates its own Level in the handler state. On each transition it publishes an AlarmOn
 * or AlarmOff message to the alarm stream and yields both a state-changed result and an alarm
 * result. The value deadband widens only the raising threshold, so a raised alarm clears as soon
 * as the value is back inside the plain limit.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Orleans;
using Orleans.Concurrency;
using Orleans.Providers;
using Orleans.Runtime;
using Orleans.Streams;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;

namespace Telvalor.Techno.Handler.LimitAlarm;

public sealed class LimitAlarmHandler : AbstractHandler<LimitAlarmDefinition, LimitAlarmState>
{
    public const string Kind = "limit_alarm";

    public override string HandlerKind => Kind;

    public override HandlerParam[] HandlerParams => Params;

    public override int HandlerPriority => 100;

    public LimitAlarmHandler()
    {
        VariableName = null;
    }

    /// <summary>
    /// Rejects a definition where both limits are enabled but high is not above low, or where the
    /// deadband is negative.
    /// </summary>
    protected override bool ValidateInternal(LimitAlarmDefinition definition)
    {
        if (definition.Hi.Enable && definition.Lo.Enable && definition.Hi.Value <= definition.Lo.Value)
            return false;

        if (definition.ValueDeadband < 0)
            return false;

        return true;
    }

    public override async IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(ProcessingVariableValue value)
    {
        // Values with no numeric reading yield nothing and leave both levels untouched.
        if (!value.ActualValue.TryGetNumericValue(out var actualValue))
            yield break;

        await foreach (var result in ProcessLimit(actualValue, value.Name, _definition.Hi, _state.Hi, isHi: true))
            yield return result;

        await foreach (var result in ProcessLimit(actualValue, value.Name, _definition.Lo, _state.Lo, isHi: false))
            yield return result;
    }

    async IAsyncEnumerable<IVariableHandlerResult> ProcessLimit(
        double actualValue, string variableName, LimitAlarmDefinition.Limit limit, LimitAlarmState.Level level,
        bool isHi)
    {
        if (!limit.Enable)
            yield break;

        // Every alarm from every variable goes to the same stream id.
        var alarmStream = StreamProvider.GetStream<AlarmMessage>(StreamId.Create("AlarmStream", Guid.Empty));

        // Hysteresis example: with a high limit of 100 and a deadband of 5, an inactive level
        // raises only above 105. Once it is active the deadband is 0, so it clears at 100 or
        // below. A low limit of 10 raises below 5 and clears at 10 or above.
        var deadband = level.Active ? 0d : _definition.ValueDeadband;
        if (isHi ? actualValue > limit.Value + deadband : actualValue < limit.Value - deadband)
        {
            // A level that is already raised stays silent while the value remains out of range.
            if (level.Active)
                yield break;

            level.Active = true;
            // A fresh id is made on each raise. The matching AlarmOff message reuses it, which
            // pairs the two messages.
            level.AlarmId = Guid.NewGuid();
            yield return StateChangedResult;

            var alarmMessage = new AlarmMessage
            {
                AlarmId = level.AlarmId,
                AlarmKind = AlarmMessage.Kind.AlarmOn,
                SourceTechnoName = TechnoObjectName,
                EmitterTechnoName = TechnoObjectName,
                VariableName = variableName,
                When = DateTime.UtcNow,
                Message = limit.Message,
                Priority = (int)limit.Priority
            };
            await alarmStream.OnNextAsync(alarmMessage);

            yield return new AlarmResult(alarmMessage);
        }
        else
        {
            if (!level.Active)
                yield break;

            var alarmMessage = new AlarmMessage
            {
                AlarmId = level.AlarmId,
                AlarmKind = AlarmMessage.Kind.AlarmOff,
                VariableName = variableName,
                SourceTechnoName = TechnoObjectName,
                EmitterTechnoName = TechnoObjectName,
                When = DateTime.UtcNow
            };
            await alarmStream.OnNextAsync(alarmMessage);

            yield return new AlarmResult(alarmMessage);

            // The level is reset only after the off message is published. AlarmId keeps its old
            // value until the next raise.
            level.Active = false;
            yield return StateChangedResult;
        }
    }

    /// <summary>
    /// Defaults are given as strings. Both limits are disabled by default, so no alarm fires until
    /// hi.enable or lo.enable is set.
    /// </summary>
    public static HandlerParam[] Params = new HandlerParam[]
    {
        DoubleParam("valuedeadband", "0"),
        TimeSpanParam("timedeadband", "00:00:00"),

        BoolParam("hi.enable", "false"),
        DoubleParam("hi.value", "0"),
        IntegerParam("hi.priority", "500"),
        StringParam("hi.message", "Hi alarm message"),

        BoolParam("lo.enable", "false"),
        DoubleParam("lo.value", "0"),
        IntegerParam("lo.priority", "500"),
        StringParam("lo.message", "Low alarm message")
    };
}
