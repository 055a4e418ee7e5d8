/*
 * Checks each numeric variable value against a configured target for two independent tolerance
 * levels, first major, then minor, and raises or clears an alarm per level. Each level's active
 * flag and alarm id live in the handler state, so a later call knows whether that level is already
 * raised. On entering violation a level becomes active, gets a new id, yields a state-change
 * result, publishes an Add message to the alarm stream and yields that message. On recovery it
 * publishes and yields a Remove message with the same id, then clears the flag and yields another
 * state change.
 */
using System;
using System.Collections.Generic;
using Orleans.Runtime;
using Orleans.Streams;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;

namespace Telvalor.Techno.Handler.DeviationAlarm;

/// <summary>
/// Storing the id alongside the flag lets the Remove message carry the id issued by the matching
/// Add.
/// </summary>
public sealed class DeviationAlarmState
{
    public Level Major { get; set; } = new();
    public Level Minor { get; set; } = new();

    public class Level
    {
        public bool Active { get; set; }
        public Guid AlarmId { get; set; }
    }
}

public sealed class DeviationAlarmHandler : AbstractHandler<DeviationAlarmDefinition, DeviationAlarmState>
{
    public const string Kind = "deviation_alarm";
    public override string HandlerKind => Kind;

    /// <summary>
    /// Each entry pairs a parameter key with its default text, and the "major." and "minor." keys
    /// group the settings for each level.
    /// </summary>
    public static HandlerParam[] Params =
    {
        DoubleParam("valuedeadband", "0"),
        TimeSpanParam("timedeadband", "00:00:00"),
        DoubleParam("target", "0"),

        BoolParam("major.enable", "false"),
        DoubleParam("major.tolerance", "0"),
        IntegerParam("major.priority", "500"),
        StringParam("major.message", "Major alarm message"),

        BoolParam("minor.enable", "false"),
        DoubleParam("minor.tolerance", "0"),
        IntegerParam("minor.priority", "500"),
        StringParam("minor.message", "Minor alarm message"),
    };

    public override HandlerParam[] HandlerParams => Params;

    public override int HandlerPriority => 100;

    public DeviationAlarmHandler()
    {
        VariableName = null;
    }

    protected override bool ValidateInternal(DeviationAlarmDefinition definition)
    {
        // When both levels are enabled, the major tolerance may not be below the minor one: major
        // 5 with minor 10 is rejected, but equal tolerances pass.
        if (definition.Major.Enable && definition.Minor.Enable && definition.Major.Tolerance < definition.Minor.Tolerance)
        {
            return false;
        }

        if (definition.ValueDeadband < 0.0)
        {
            return false;
        }

        return true;
    }

    public override async IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(ProcessingVariableValue value)
    {
        // Non-numeric values yield nothing and leave both levels unchanged.
        if (!value.ActualValue.TryGetNumericValue(out double actualValue))
            yield break;

        // Major is evaluated before minor, so the major level's results always come first in the
        // sequence.
        await foreach (var result in ProcessLimit(actualValue, value.Name,
            _definition.Target,
            _definition.Major, _state.Major))
        {
            yield return result;
        }
        
        await foreach (var result in ProcessLimit(actualValue, value.Name,
            _definition.Target,
            _definition.Minor, _state.Minor))
        {
            yield return result;
        }
    }

    private async IAsyncEnumerable<IVariableHandlerResult> ProcessLimit(double actualValue, string variableName,
        double targetValue,
        DeviationAlarmDefinition.Limit limit, DeviationAlarmState.Level level)
    {
        if (!limit.Enable)
        {
            yield break;
        }

        // Both levels publish to the same stream, which is resolved again on each enabled-level
        // evaluation.
        var stream = StreamProvider.GetStream<AlarmMessage>(StreamId.Create("AlarmStream", Guid.Empty));

        // Strictly greater than: a deviation exactly equal to the tolerance counts as back in
        // range. Raise only once the deviation passes the tolerance by more than the deadband, and
        // clear only once it is back within the tolerance itself.
        var deadband = level.Active ? 0d : _definition.ValueDeadband;
        // With target 50, tolerance 5 and deadband 1, an inactive level raises at 56.5 (6.5 > 6)
        // but not at 55.5. Once active, 55.5 keeps it raised (5.5 > 5), and 54 clears it.
        if (Math.Abs(actualValue - targetValue) > limit.Tolerance + deadband)
        {
            if (level.Active)
                yield break;
            
            level.Active = true;
            // A fresh id per activation keeps each Add paired with exactly one Remove.
            level.AlarmId = Guid.NewGuid();
            yield return StateChangedResult;

            var message = new AlarmMessage
            {
                AlarmId = level.AlarmId,
                AlarmKind = AlarmMessage.Kind.Add,
                SourceTechnoName = TechnoObjectName,
                EmitterTechnoName = TechnoObjectName,
                VariableName = variableName,
                When = DateTime.UtcNow,
                Message = limit.Message,
                Priority = (int)limit.Priority,
            };

            await stream.OnNextAsync(message);
            yield return new AlarmResult(message);
        }
        else
        {
            // An inactive level within range needs no message, so repeated in-range values produce
            // nothing.
            if (!level.Active)
                yield break;

            var message = new AlarmMessage
            {
                AlarmId = level.AlarmId,
                AlarmKind = AlarmMessage.Kind.Remove,
                SourceTechnoName = TechnoObjectName,
                EmitterTechnoName = TechnoObjectName,
                VariableName = variableName,
                When = DateTime.UtcNow,
            };

            await stream.OnNextAsync(message);
            yield return new AlarmResult(message);

            // The flag is cleared only after the Remove message has been published and yielded.
            level.Active = false;
            yield return StateChangedResult;
        }
    }
}
