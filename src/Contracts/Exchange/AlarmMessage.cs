namespace Telvalor.Techno.Contracts.Exchange;

[GenerateSerializer]
public class AlarmMessage
{
    /// <summary>
    /// The handlers and the scope name the same two states differently: the names of one state
    /// are aliases of one value.
    /// </summary>
    public enum Kind
    {
        Alarm,
        AlarmOn = Alarm,
        Set = Alarm,
        Add = Alarm,
        Ok,
        AlarmOff = Ok,
        Clear = Ok,
        Remove = Ok,
        VariableValue
    }

    [Id(0)] public Guid AlarmId { get; set; }
    [Id(1)] public string VariableName { get; set; } = string.Empty;
    [Id(2)] public Kind AlarmKind { get; set; }
    [Id(3)] public DateTime When { get; set; }
    [Id(4)] public string SourceTechnoName { get; set; } = string.Empty;
    [Id(5)] public string EmitterTechnoName { get; set; } = string.Empty;
    [Id(6)] public string? Message { get; set; }
    [Id(7)] public int Priority { get; set; }
}
