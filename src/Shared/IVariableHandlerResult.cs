namespace Telvalor.Techno.Shared;

/// <summary>
/// What a handler yields for a value: a change to the object's operative state, and whether the
/// value goes on.
/// </summary>
public interface IVariableHandlerResult
{
    bool ProceedProcessing { get; }
    void Apply(TechnoOperativeState state);
}
