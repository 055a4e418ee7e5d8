using Telvalor.Techno.Contracts.Exchange;

namespace Telvalor.Techno.Shared;

/// <summary>
/// The live part of an object: last values by variable, active alarms by id and handler states by
/// "kind-variable".
/// </summary>
[GenerateSerializer]
public class TechnoOperativeState
{
    [Id(0)] public Dictionary<string, OperativeVariableState> VariableValues { get; set; } = new();
    [Id(1)] public Dictionary<Guid, AlarmMessage> ActiveAlarms { get; set; } = new();
    [Id(2)] public Dictionary<string, string> HandlerStates { get; set; } = new();
}
