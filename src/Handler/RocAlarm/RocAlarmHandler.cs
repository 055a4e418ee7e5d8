/*
 * Raises and clears rate-of-change alarms on a numeric variable, separately for rises (Up) and
 * falls (Down). Each reading goes through ProcessLevel for Up and then Down, each against its own
 * Level state: a baseline value and time, an active flag and an alarm id. Going over the limit
 * publishes a Set message to the alarm stream, and falling back publishes a Clear with the same
 * id. State changes are yielded as StateChangedResult and published messages as AlarmResult.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;
using Orleans.Runtime;
using Orleans.Streams;

using static Telvalor.Techno.Shared.Utility.Conversion;

namespace Telvalor.Techno.Handler.RocAlarm;

public sealed class RocAlarmHandler : AbstractHandler<RocAlarmDefinition, RocAlarmState>
{
    public const string Kind = "roc_alarm";

    public override string HandlerKind => Kind;

    /// <summary>
    /// Parameter defaults are given as strings; changesper sets the unit of the rate, and each
    /// direction has its own enable, threshold, priority and message.
    /// </summary>
    public static HandlerParam[] Params = new HandlerParam[]
    {
        StringParam("changesper", "sec"),
        BoolParam("up.enable", "false"),
        DoubleParam("up.value", "0"),
        IntegerParam("up.priority", "500"),
        StringParam("up.message", "Hi alarm message"),
        BoolParam("down.enable", "false"),
        DoubleParam("down.value", "0"),
        IntegerParam("down.priority", "500"),
        StringParam("down.message", "Low alarm message")
    };
    public override HandlerParam[] HandlerParams => Params;

    public override int HandlerPriority => 100;

    public RocAlarmHandler() : base()
    {
        VariableName = null;
    }

    /// <summary>
    /// An enabled direction needs a threshold above zero; a disabled one is accepted whatever its
    /// value.
    /// </summary>
    protected override bool ValidateInternal(RocAlarmDefinition definition) {
        if (definition.Up.Enable && definition.Up.Value <= 0.0) {
            return false;
        }
        if (definition.Down.Enable && definition.Down.Value <= 0.0) {
            return false;
        }

        return true;
    }

    async IAsyncEnumerable<IVariableHandlerResult> ProcessLevel(double actualValue, string variableName, RocAlarmDefinition.Limit limit, RocAlarmState.Level level, bool isUp) {
        if (limit.Enable) {
            // The first reading for a level only seeds the baseline, since a rate needs two
            // points.
            if (!level.LastValue.HasValue) {
                level.LastValue = actualValue;
                level.LastTime = DateTime.UtcNow;
                yield return StateChangedResult;
                yield break;
            }

            // While no alarm is active, a reading that moves against the watched direction, or does
            // not move, only rebases the value and time, so the rate is always measured from the
            // last move away from it. An active alarm goes on to the rate check below, which clears
            // it.
            if (!level.Active && ((isUp && actualValue <= level.LastValue.Value) || (!isUp && actualValue >= level.LastValue.Value)))
            {
                // jest zmiana wartosci ale w przeciwna strone niz patrzy alarm wiec aktualizujemy tylko wartosc i czas
                level.LastValue = actualValue;
                level.LastTime = DateTime.UtcNow;

                yield return StateChangedResult;
                yield break;
            }

            // Change in the watched direction: positive for a rise on Up and for a fall on Down.
            double diff = isUp ? (actualValue - level.LastValue.Value) : (level.LastValue.Value - actualValue);

            var diffTime = (DateTime.UtcNow - level.LastTime).TotalSeconds;
            var diffPerSec = diff / diffTime;
            // Scales the per-second rate to the configured unit. Example: baseline 10, then a
            // reading of 13 thirty seconds later gives 0.1 per second, so Min yields 6.
            var result = _definition.ChangesPerTyped switch {
                RocAlarmDefinition.ChagesPerEnum.Sec => diffPerSec,
                RocAlarmDefinition.ChagesPerEnum.Min => diffPerSec * 60.0,
                RocAlarmDefinition.ChagesPerEnum.Hour => diffPerSec * 60.0 * 60.0,
                RocAlarmDefinition.ChagesPerEnum.Day => diffPerSec * 60.0 * 60.0 * 24.0,

                _ => throw new ArgumentException("unknown rocalarm changesper type value"),
            };

            // The baseline moves to this reading whether or not an alarm follows, so the next rate
            // covers only the next interval.
            level.LastValue = actualValue;
            level.LastTime = DateTime.UtcNow;

            yield return StateChangedResult;

            // Set and Clear go to the same stream; the Clear reuses the stored AlarmId so it can
            // be matched to its Set.
            var exchange = StreamProvider.GetStream<AlarmMessage>(StreamId.Create("AlarmStream", Guid.Empty));

            if (result > limit.Value) {
                // Still above the limit with an alarm already raised: nothing more is sent, so one
                // excursion gives one Set.
                if (level.Active) {
                    yield break;
                }
                level.Active = true;
                level.AlarmId = Guid.NewGuid();
                yield return StateChangedResult;

                var msg = new AlarmMessage {
                    AlarmId = level.AlarmId,
                    VariableName = variableName,
                    AlarmKind = AlarmMessage.Kind.Set,
                    SourceTechnoName = TechnoObjectName,
                    EmitterTechnoName = TechnoObjectName,
                    When = DateTime.UtcNow,
                    Message = limit.Message,
                    Priority = (int)limit.Priority
                };

                // Published before the AlarmResult is yielded, so the stream gets the message even
                // if the caller stops enumerating there.
                await exchange.OnNextAsync(msg);

                yield return new AlarmResult(msg);

            } else {
                if (!level.Active) {
                    yield break;
                }

                var msg = new AlarmMessage {
                    AlarmId = level.AlarmId,
                    VariableName = variableName,
                    AlarmKind = AlarmMessage.Kind.Clear,
                    SourceTechnoName = TechnoObjectName,
                    EmitterTechnoName = TechnoObjectName,
                    When = DateTime.UtcNow
                };

                await exchange.OnNextAsync(msg);

                yield return new AlarmResult(msg);
 
                // Active is reset only after the Clear has been published, and the change is then
                // reported.
                level.Active = false;
                yield return StateChangedResult;
            }
        }
    }

    /// <summary>
    /// Does nothing when both directions are disabled or the value is not numeric; both levels see
    /// the same reading.
    /// </summary>
    public override async IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(ProcessingVariableValue value)
    {
        if (!_definition.Up.Enable && !_definition.Down.Enable) {
            yield break;
        }

        if (!value.ActualValue.TryGetNumericValue(out var actualValue)) {
            yield break;
        }

        await foreach (var result in ProcessLevel(actualValue, value.Name, _definition.Up, _state.Up, true))
        {
            yield return result;
        }

        await foreach (var result in ProcessLevel(actualValue, value.Name, _definition.Down, _state.Down, false))
        {
            yield return result;
        }
    }
}
