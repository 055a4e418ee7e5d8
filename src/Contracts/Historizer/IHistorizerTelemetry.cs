/*
 * Metrics sink for message counts, buffer size and database write time in milliseconds.
 */
namespace Telvalor.Techno.Contracts.Historizer;

public interface IHistorizerTelemetry
{
    void MessagesReceived(long count);
    void MessagesDropped(long count);
    void DatabaseWriteTime(double writeTimeMs);
    void IncreaseBufferedMessages(long count = 1);
    void DecreaseBufferedMessages(long count);
}
