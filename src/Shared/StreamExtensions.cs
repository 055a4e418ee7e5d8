using System.Text.Json;
using Orleans.Streams;

namespace Telvalor.Techno.Shared;

public static class StreamExtensions
{
    /// <summary>
    /// Sends the items in batches of at most maxBatchCount items and about maxBatchBytes bytes
    /// (each item measured as JSON); an item larger than the limit goes alone.
    /// </summary>
    public static async Task OnNextBatchAsync<T>(this IAsyncStream<T> stream, IEnumerable<T> items, int maxBatchCount,
        StreamSequenceToken? token, int maxBatchBytes)
    {
        var batch = new List<T>();
        var batchBytes = 0;
        foreach (var item in items)
        {
            var size = JsonSerializer.SerializeToUtf8Bytes(item).Length;
            if (batch.Count > 0 && (batch.Count >= maxBatchCount || batchBytes + size > maxBatchBytes))
            {
                await stream.OnNextBatchAsync(batch, token);
                batch = new List<T>();
                batchBytes = 0;
            }

            batch.Add(item);
            batchBytes += size;
        }

        if (batch.Count > 0)
            await stream.OnNextBatchAsync(batch, token);
    }
}
