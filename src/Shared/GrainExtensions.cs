using Orleans.Runtime;
using Telvalor.Techno.Contracts.Events;

namespace Telvalor.Techno.Shared;

public static class GrainExtensions
{
    /// <summary>
    /// Publishes the event on the project stream, where the historizer, router and exporter read it.
    /// </summary>
    public static Task EmitEventAsync(this Grain grain, ITechnoEvent @event)
        => grain.GetStreamProvider("StreamProvider")
            .GetStream<ITechnoEvent>(StreamId.Create("ProjectRepositoryStream", Guid.Empty))
            .OnNextAsync(@event);

    /// <summary>
    /// Throws when the grain was never created or has been deleted.
    /// </summary>
    public static void ThrowIfStateIncorrect<TState>(this IPersistentState<TState> state)
    {
        if (!state.RecordExists)
            throw new InvalidOperationException("Grain is not created");
    }

    public static void ThrowIfStateIncorrect<TState>(this Grain grain, IPersistentState<TState> state)
        => state.ThrowIfStateIncorrect();
}
