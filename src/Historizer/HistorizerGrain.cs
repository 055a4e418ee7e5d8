/*
 * An Orleans grain, implicitly subscribed to two streams, decides which variable messages go to
 * the history database. Project repository events update the set of tracked variables held by
 * HistorizerStateManager. Tracked messages are buffered, and all others go straight on to the
 * shared VariableStream. A timer calls WriteToDatabase about once a second. That call writes the
 * buffer with retries, then forwards and clears it whether or not the write succeeded. After a
 * failed write the buffer is capped at InMemoryBufferQueueSize, and when IsEnabled is false every
 * message passes through unwritten.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Telvalor.Techno.Contracts.Events;
using Telvalor.Techno.Contracts.Events.InstanceEvents;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Historizer;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Shared;
using Orleans;
using Orleans.Runtime;
using Orleans.Streams;
using Polly;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvalor.Techno.Historizer
{
  [ImplicitStreamSubscription("ProjectRepositoryStream")]
  [ImplicitStreamSubscription("StockVariableStream")]
  public class HistorizerGrain : Grain, IHistorizerGrain, IAsyncObserver<ITechnoEvent>, IAsyncBatchObserver<VariableMessage>
  {
    /// <summary>
    /// This interval is both the timer period and the minimum gap between two writes in
    /// WriteBatchesAsync.
    /// </summary>
    private static readonly TimeSpan MinimumBatchInterval = TimeSpan.FromSeconds(1);
    private readonly ILogger<HistorizerGrain> _logger;
    private readonly HistorizerStateManager _stateManager;
    private readonly List<TimeSpan> _backoffs;
    /// <summary>
    /// This buffer is filled by the batch OnNextAsync, emptied by WriteBatchesAsync and trimmed
    /// from the front when the cap applies.
    /// </summary>
    private readonly List<VariableMessage> _varMessagesToLoad = new();
    private readonly IWriteHistoryQuery _writeHistoryQuery;
    private readonly IHistorizerTelemetry _telemetry;
    private readonly IAsyncStream<VariableMessage> _variableStream;
    /// <summary>
    /// This field starts at DateTime.MinValue, so the first write after activation is never held
    /// back by the interval.
    /// </summary>
    private DateTime _lastLoadTimestamp;
    private readonly int _maxVarMessagesToStore;
    private readonly int _maxStreamBatchSize;
    private readonly bool _isEnabled;
    private IDisposable? _timerRegistration;
    private TaskScheduler _taskScheduler;

    public HistorizerGrain([PersistentState("State", "mainStateStore")] IPersistentState<HistorizerState> state,
      IWriteHistoryQuery writeHistoryQuery,
      IOptions<HistorianSection> options,
      IHistorizerTelemetry telemetry,
      ILogger<HistorizerGrain> logger)
    {
      _writeHistoryQuery = writeHistoryQuery;
      _telemetry = telemetry;
      _logger = logger;
      _stateManager = new HistorizerStateManager(state);
      _isEnabled = options.Value.IsEnabled;
      _backoffs = options.Value.ConnectionBackoffs;
      _maxVarMessagesToStore = options.Value.InMemoryBufferQueueSize;
      _maxStreamBatchSize = options.Value.MaxStreamBatchSize;
      _taskScheduler = TaskScheduler.Current;
      // The fixed key Guid.Empty means every grain instance forwards to the same stream.
      _variableStream = this.GetStreamProvider("StreamProvider").GetStream<VariableMessage>(StreamId.Create("VariableStream", Guid.Empty));
    }

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
      _logger.LogInformation("Historizer activation. Current enabled state is {IsEnabled}", _isEnabled);
      _stateManager.Initialize();
      var streamProvider = this.GetStreamProvider("StreamProvider");
      await streamProvider.GetStreamAndSingleSubscribe<ITechnoEvent>(this.GetPrimaryKey(), "ProjectRepositoryStream", this);
      await streamProvider.GetStreamAndSingleSubscribe<VariableMessage>(this.GetPrimaryKey(),"StockVariableStream", this);
      _taskScheduler = TaskScheduler.Current;
      _timerRegistration?.Dispose();
      // Passing the grain reference as timer state makes the callback invoke WriteToDatabase as a
      // grain call. Any earlier registration is disposed first.
      _timerRegistration = this.RegisterTimer(TimerCallback, this.AsReference<IHistorizerGrain>(), MinimumBatchInterval, MinimumBatchInterval);
      
      await base.OnActivateAsync(cancellationToken);
    }

    public override async Task OnDeactivateAsync(DeactivationReason reason, CancellationToken cancellationToken)
    {
      try
      {
        _timerRegistration?.Dispose();
        
        // This is the same call WriteBatchesAsync makes after a successful write, and it runs
        // before the final flush.
        if (!_stateManager.IsLoadingServiceAccessible)
        {
          await _stateManager.UpdateStateAsync(true);
        }
        
        // Final flush of buffered values, not held back by the interval since the last flush. A
        // failure is logged and rethrown.
        if (_isEnabled)
        {
          _lastLoadTimestamp = DateTime.MinValue;
          await WriteToDatabase();
        }
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Can't load historian data");
        throw;
      }

      await base.OnDeactivateAsync(reason, cancellationToken);
    }

    public async Task OnNextAsync(ITechnoEvent grainEvent, StreamSequenceToken? token = null)
    {
      var grainName = grainEvent.GrainName;

      // Created and updated events both upsert the combined templated, own and embedded variables,
      // and a deleted event removes the instance. Other event types are ignored.
      switch (grainEvent)
      {
        case ITechnoInstanceCreatedEvent instanceCreated:
          await _stateManager.HandleInstanceUpsertedAsync(
            grainName,
            instanceCreated.TemplatedVariables
              .Concat(instanceCreated.Variables)
              .Concat(instanceCreated.EmbeddedVariables)
          );

          break;
        case ITechnoInstanceUpdatedEvent instanceUpdated:
          await _stateManager.HandleInstanceUpsertedAsync(
            grainName,
            instanceUpdated.TemplatedVariables
              .Concat(instanceUpdated.Variables)
              .Concat(instanceUpdated.EmbeddedVariables)
          );

          break;
        case ITechnoInstanceDeletedEvent:
          await _stateManager.HandleInstanceDeleted(grainName);

          break;
      }
    }

    public async Task OnNextAsync(IList<SequentialItem<VariableMessage>> items)
    {
      // The count includes messages that are forwarded without buffering when historizing is
      // disabled.
      _telemetry.MessagesReceived(items.Count);

      if (!_isEnabled)
      {
        await _variableStream.OnNextBatchAsync(items.Select(x => x.Item).ToArray(), 128, null, _maxStreamBatchSize);
        return;
      }

      var messagesToBypass = new List<VariableMessage>();

      foreach (var variableMessage in items.Select(x => x.Item))
      {
        // Only messages whose SipHash the state manager tracks are kept for writing.
        if (_stateManager.ContainsVariable(variableMessage.SipHash))
        {
          _varMessagesToLoad.Add(variableMessage);
          _telemetry.IncreaseBufferedMessages();
        }
        else
        {
          messagesToBypass.Add(variableMessage);
        }
      }

      // The cap applies only while the service is marked inaccessible. Example: with a cap of 1000
      // and 1250 buffered, the oldest 250 are forwarded downstream without being written and are
      // counted as dropped.
      if (!_stateManager.IsLoadingServiceAccessible && _varMessagesToLoad.Count > _maxVarMessagesToStore)
      {
        var removeCount = _varMessagesToLoad.Count - _maxVarMessagesToStore;
        _logger.LogWarning("InMemoryBufferQueueSize ({InMemoryBufferQueueSize}) exceeded, dropping {RemoveCount} values", _maxVarMessagesToStore, removeCount);

        var itemsToRemove = _varMessagesToLoad.Take(removeCount).ToArray();
        await _variableStream.OnNextBatchAsync(itemsToRemove, 128, null, _maxStreamBatchSize);
        _varMessagesToLoad.RemoveRange(0, removeCount);

        _telemetry.MessagesDropped(itemsToRemove.Length);
        _telemetry.DecreaseBufferedMessages(removeCount);
      }
      
      if (messagesToBypass.Count > 0)
      {
        await _variableStream.OnNextBatchAsync(messagesToBypass, 128, null, _maxStreamBatchSize);
      }
    }

    public Task OnCompletedAsync()
    {
      return Task.CompletedTask;
    }

    public Task OnErrorAsync(Exception ex)
    {
      _logger.LogError(ex, "Error at consume stream in HistorizerGrain");
      return Task.CompletedTask;
    }

    /// <summary>
    /// The timer calls this through the grain reference, and it only delegates to
    /// WriteBatchesAsync.
    /// </summary>
    public async Task WriteToDatabase()
    {
      await WriteBatchesAsync();
    }

    private Task TimerCallback(object grain)
    {
      // Runs the write on the grain's own task scheduler so it executes within the grain's runtime context.
      return Task.Factory.StartNew(() => grain is IHistorizerGrain historizerGrain
        ? historizerGrain.WriteToDatabase()
        : Task.CompletedTask, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
    }

    private async Task WriteBatchesAsync()
    {
      // An empty buffer returns without updating _lastLoadTimestamp.
      if (_varMessagesToLoad.Count == 0)
      {
        return;
      }

      // Example: if the last write finished 0.6 s ago, this tick is skipped and the next tick
      // writes.
      if (DateTime.UtcNow - _lastLoadTimestamp < MinimumBatchInterval)
      {
        return;
      }

      try
      {
        // With backoffs of 1 s and 5 s, the whole buffer is attempted up to three times. Each
        // failure logs a warning before its wait.
        await Policy
          .Handle<Exception>()
          .WaitAndRetryAsync(_backoffs, (exception, backoff) =>
          {
            _logger.LogWarning("Unable to write to database: {Error}. Retry in {BackoffInterval}", exception.Message, backoff);
          })
          .ExecuteAsync(async () =>
          {
            var sw = Stopwatch.StartNew();
            await _writeHistoryQuery.WriteVariables(_varMessagesToLoad);
            sw.Stop();
            _telemetry.DatabaseWriteTime(sw.ElapsedMilliseconds);
          });

        // The service is reachable again after an earlier failure, so the buffer cap no longer
        // applies.
        if (!_stateManager.IsLoadingServiceAccessible)
        {
          await _stateManager.UpdateStateAsync(true);
        }
      }
      catch (Exception e)
      {
        // Once every retry has failed, the state is marked inaccessible, which turns on the buffer
        // cap in OnNextAsync.
        _logger.LogError(e, "Unable to upload variable messages");
        await _stateManager.UpdateStateAsync(false);
      }

      // This runs after both success and failure, so the buffered batch is always forwarded and
      // cleared and is never held for a later write.
      await _variableStream.OnNextBatchAsync(_varMessagesToLoad, 128, null, _maxStreamBatchSize);
      _telemetry.DecreaseBufferedMessages(_varMessagesToLoad.Count);
      _varMessagesToLoad.Clear();
      _lastLoadTimestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// This has no body of its own, so a call to it only activates the grain.
    /// </summary>
    public Task Warm()
    {
      return Task.CompletedTask;
    }
  }
}
