namespace Telvalor.Techno.Shared.Handler;

/// <summary>
/// Stores a handler's state JSON under "kind-variable". Unless proceedProcessing is set, the value
/// stops here.
/// </summary>
public sealed class StateResult : IVariableHandlerResult
{
    private readonly string _key;
    private readonly string _stateJson;

    public StateResult(string kind, string variable, string stateJson, bool proceedProcessing = false)
    {
        _key = kind + '-' + variable;
        _stateJson = stateJson;
        ProceedProcessing = proceedProcessing;
    }

    public bool ProceedProcessing { get; }

    public void Apply(TechnoOperativeState state) => state.HandlerStates[_key] = _stateJson;
}
