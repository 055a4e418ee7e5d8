using Orleans.Streams;
using Telvalor.Techno.Contracts.Handler;

namespace Telvalor.Techno.Shared;

public class HandlerInitializeData
{
    public string TechnoObjectName { get; init; } = string.Empty;
    public IStreamProvider StreamProvider { get; init; } = null!;

    /// <summary>
    /// The handler's stored state as JSON, empty when there is none.
    /// </summary>
    public Func<string> GetHandlerState { get; init; } = () => string.Empty;

    public HandlerDefinition? TemplatedDefinition { get; init; }
    public HandlerDefinition? InstancedDefinition { get; init; }
}
