/*
 * Subscribes a grain's observer to a stream keyed by Guid or string so that one subscription
 * remains: with none it subscribes, otherwise it resumes the first handle with the observer and
 * unsubscribes the rest. The overloads differ only in key type and in single or batch observer;
 * each builds the stream id and passes resume and subscribe delegates to SingleSubscribe.
 * UnSubscribeFromAll removes every handle of a stream.
 */
using Orleans.Runtime;
using Orleans.Streams;

namespace Telvalor.Techno.Shared;

/// <summary>
/// Stream subscriptions that a grain keeps once: an existing subscription is resumed with the
/// observer and any further ones are dropped.
/// </summary>
public static class Helpers
{
    public static Task GetStreamAndSingleSubscribe<T>(this IStreamProvider provider, Guid key, string streamNamespace, IAsyncObserver<T> observer)
        => SingleSubscribe(provider.GetStream<T>(StreamId.Create(streamNamespace, key)), h => h.ResumeAsync(observer), s => s.SubscribeAsync(observer));

    public static Task GetStreamAndSingleSubscribe<T>(this IStreamProvider provider, string key, string streamNamespace, IAsyncObserver<T> observer)
        => SingleSubscribe(provider.GetStream<T>(StreamId.Create(streamNamespace, key)), h => h.ResumeAsync(observer), s => s.SubscribeAsync(observer));

    public static Task GetStreamAndSingleSubscribe<T>(this IStreamProvider provider, Guid key, string streamNamespace, IAsyncBatchObserver<T> observer)
        => SingleSubscribe(provider.GetStream<T>(StreamId.Create(streamNamespace, key)), h => h.ResumeAsync(observer), s => s.SubscribeAsync(observer));

    public static Task GetStreamAndSingleSubscribe<T>(this IStreamProvider provider, string key, string streamNamespace, IAsyncBatchObserver<T> observer)
        => SingleSubscribe(provider.GetStream<T>(StreamId.Create(streamNamespace, key)), h => h.ResumeAsync(observer), s => s.SubscribeAsync(observer));

    public static Task UnSubscribeFromAll<T>(this IStreamProvider provider, Guid key, string streamNamespace)
        => UnsubscribeAll(provider.GetStream<T>(StreamId.Create(streamNamespace, key)));

    public static Task UnSubscribeFromAll<T>(this IStreamProvider provider, string key, string streamNamespace)
        => UnsubscribeAll(provider.GetStream<T>(StreamId.Create(streamNamespace, key)));

    private static async Task SingleSubscribe<T>(IAsyncStream<T> stream,
        Func<StreamSubscriptionHandle<T>, Task<StreamSubscriptionHandle<T>>> resume,
        Func<IAsyncStream<T>, Task<StreamSubscriptionHandle<T>>> subscribe)
    {
        // Handles are those Orleans keeps for this grain on the stream, so calling this again
        // after reactivation resumes instead of adding duplicate deliveries.
        var handles = await stream.GetAllSubscriptionHandles();
        if (handles.Count == 0)
        {
            await subscribe(stream);
            return;
        }

        // With three handles on entry, the first is resumed and the other two are unsubscribed,
        // one after another.
        await resume(handles[0]);
        foreach (var handle in handles.Skip(1))
            await handle.UnsubscribeAsync();
    }

    private static async Task UnsubscribeAll<T>(IAsyncStream<T> stream)
    {
        foreach (var handle in await stream.GetAllSubscriptionHandles())
            await handle.UnsubscribeAsync();
    }
}
