/*
 * Publishes historizer metrics on a Meter called Name. Two counters record received and dropped
 * messages, and a histogram records database write times in milliseconds. An observable gauge
 * reports the current number of buffered messages, which callers adjust through the increase and
 * decrease methods.
 */
using System.Diagnostics.Metrics;
using Telvalor.Techno.Contracts.Historizer;

namespace Telvalor.Techno.Historizer;

public class HistorizerTelemetry : IHistorizerTelemetry
{
    public const string Name = "telvalor.techno.historizer";

    private readonly Meter _meter;
    private readonly Counter<long> _messagesReceived;
    private readonly Counter<long> _messagesDropped;
    private readonly Histogram<double> _databaseWriteTime;
    private readonly ObservableGauge<long> _messagesInBuffer;

    /// <summary>
    /// Updated atomically with Interlocked.Add, read by the gauge callback at collection time.
    /// </summary>
    private long _bufferedMessages;
    
    public HistorizerTelemetry()
    {
        _meter = new Meter(Name);

        _messagesReceived = _meter.CreateCounter<long>("telvalor.techno.historizer.messages_received");
        _messagesDropped = _meter.CreateCounter<long>("telvalor.techno.historizer.messages_dropped");
        _databaseWriteTime = _meter.CreateHistogram<double>("telvalor.techno.historizer.database_write_time", "ms");

        // The gauge does not push values; its callback reads the running total whenever a listener
        // collects.
        _messagesInBuffer = _meter.CreateObservableGauge("telvalor.techno.historizer.messages_in_buffer", () => _bufferedMessages);
    }

    public void MessagesReceived(long count) => _messagesReceived.Add(count);

    public void MessagesDropped(long count) => _messagesDropped.Add(count);

    public void DatabaseWriteTime(double writeTimeMs) => _databaseWriteTime.Record(writeTimeMs);

    public void IncreaseBufferedMessages(long count) => Interlocked.Add(ref _bufferedMessages, count);

    /// <summary>
    /// The count is added as a negative value, so increasing by 10 and then decreasing by 4 makes
    /// the gauge report 6. Nothing stops the total from going below zero.
    /// </summary>
    public void DecreaseBufferedMessages(long count) => Interlocked.Add(ref _bufferedMessages, -count);
}
