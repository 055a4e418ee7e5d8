using Telvalor.Techno.Contracts.Handler;

namespace Telvalor.Techno.Shared;

/// <summary>
/// Processes the values of one variable of one object. Handlers are registered by kind.
/// </summary>
public interface IVariableHandler
{
    string HandlerKind { get; }
    HandlerParam[] HandlerParams { get; }

    /// <summary>
    /// Lower runs first.
    /// </summary>
    int HandlerPriority { get; }

    /// <summary>
    /// A variable holds at most one handler of a group.
    /// </summary>
    string UniquenessGroupName { get; }

    bool IsVirtual { get; }
    string? VariableName { get; }

    Task InitializeAsync(HandlerInitializeData data);

    IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(ProcessingVariableValue value);

    /// <summary>
    /// One definition from the template's and the instance's; instance values win.
    /// </summary>
    HandlerDefinition MergeDefinitions(HandlerDefinition? templatedDefinition, HandlerDefinition? instancedDefinition);

    /// <summary>
    /// True when the definition's parameters are valid for this handler.
    /// </summary>
    bool Validate(HandlerDefinition definition);
}
