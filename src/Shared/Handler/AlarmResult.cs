using Telvalor.Techno.Contracts.Exchange;

namespace Telvalor.Techno.Shared.Handler;

/// <summary>
/// A raised alarm becomes active on the object, a cleared one is removed; the value goes on.
/// </summary>
public sealed class AlarmResult : IVariableHandlerResult
{
    private readonly AlarmMessage _alarm;

    public AlarmResult(AlarmMessage alarm) => _alarm = alarm;

    public bool ProceedProcessing => true;

    public void Apply(TechnoOperativeState state)
    {
        switch (_alarm.AlarmKind)
        {
            case AlarmMessage.Kind.Alarm:
                state.ActiveAlarms[_alarm.AlarmId] = _alarm;
                break;
            case AlarmMessage.Kind.Ok:
                state.ActiveAlarms.Remove(_alarm.AlarmId);
                break;
        }
    }
}
