/*
 * Keeps a per-variable chain of handlers for one object. It runs incoming values through that
 * chain, stores the results in operative state and publishes them on a shared stream. Initialize
 * must run first. It captures the state objects and their write delegates, builds handlers from
 * templated and instance definitions, and subscribes to the parent template stream (when there is
 * one) and to the object's routed variable stream. Values arrive through SetVariableValue,
 * SetEmbeddedVariableValues or the batch observer. Template update events swap the templated
 * definitions, rebuild the handlers and save the main state.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using Telvalor.Techno.Shared;

using Orleans.Streams;
using Orleans.Runtime;

using Telvalor.Techno.Contracts.Variable;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Template.Events;
using Telvalor.Techno.Contracts;

namespace Telvalor.Techno;

public class VariableHandlerProvider
    : IInstanceVariableHandlerProvider, IAsyncObserver<TemplateUpdatedEvent>, IAsyncBatchObserver<RoutedVariableMessage>
{
    private readonly IServiceProvider _services;
    private readonly IStreamProvider _streamProvider;

    private readonly List<IVariableHandler> _variableHandlers;
    private readonly ILogger<VariableHandlerProvider> _logger;

    private TechnoState _state;
    private TechnoOperativeState _opState;
    /// <summary>
    /// Both write delegates throw until Initialize replaces them, so persisting before
    /// initialization fails with InvalidOperationException instead of silently skipping the write.
    /// </summary>
    private Func<Task> _writeStateAsync = () => throw new InvalidOperationException("Uninitialized");
    private Func<Task> _writeOperativeAsync = () => throw new InvalidOperationException("Uninitialized");

    // Streaming
    private IAsyncStream<VariableMessage> _variableStream;
    private string _variableStreamNamespace;

    public VariableHandlerProvider(IServiceProvider services)
    {
        _services = services;

        // Resolution fails in the constructor if no stream provider is registered under this name.
        _streamProvider = services.GetRequiredServiceByName<IStreamProvider>("StreamProvider");

        _variableHandlers = new List<IVariableHandler>();

        _logger = services.GetRequiredService<ILogger<VariableHandlerProvider>>();
    }

    public async Task Initialize<TState>(Func<IPersistentState<TState>> getState,
        IPersistentState<TechnoOperativeState> opState, string variableStreamNamespace)
        where TState : TechnoState
    {
        var state = getState();
        _state = state.State;
        _writeStateAsync = () => state.WriteStateAsync();

        _opState = opState.State;
        _writeOperativeAsync = () => opState.WriteStateAsync();
        _variableStreamNamespace = variableStreamNamespace;

        // Every instance publishes to the same stream, with a fixed name and Guid.Empty key;
        // messages tell objects apart by ObjectName, VariableName and SipHash.
        _variableStream = _streamProvider.GetStream<VariableMessage>(
            StreamId.Create("StockVariableStream", Guid.Empty));

        // Handlers are built before subscribing, so a routed message delivered right after
        // subscription is processed by the full handler set.
        await RebuildVariableHandlersAsync();

        await SubscribeStreams(_state.Name);
    }
    public async Task RebuildVariableHandlersAsync()
    {
        // The list is cleared up front; if a later step throws (duplicate kind or uniqueness
        // group), the list stays partly rebuilt.
        _variableHandlers.Clear();
        // Own variables, then templated, then embedded; a handler is only looked for by variable
        // name, so which list a variable comes from does not change how it is built.
        var variables = _state.Variables.Concat(_state.TemplatedVariables).Concat(_state.EmbeddedVariables);
        foreach (var variable in variables)
        {
            // ToDictionary throws ArgumentException if two definitions for the same variable share
            // a HandlerKind; the same holds for the instance map below.
            var templatedHandlerMap = _state.TemplatedHandlers
                 .Where(x => x.VariableName == variable.Name)
                 .ToDictionary(x => x.HandlerKind);

            var instancedHandlersMap = _state.Handlers
                .Where(x => x.VariableName == variable.Name)
                .ToDictionary(x => x.HandlerKind);

            if (templatedHandlerMap.Any() || instancedHandlersMap.Any())
            {
                // A kind may come from the template only, the instance only, or both; whichever
                // side is absent leaves its definition at its default for InitializeAsync.
                var keys = templatedHandlerMap.Keys.Union(instancedHandlersMap.Keys);
                foreach (var handlerKind in keys)
                {
                    templatedHandlerMap.TryGetValue(handlerKind, out var templatedDefinition);
                    instancedHandlersMap.TryGetValue(handlerKind, out var instancedDefinition);
                    // Key into the operative HandlerStates dictionary, e.g. kind "Limit" and
                    // variable "T1" give "Limit-T1".
                    var handlerStateKey = handlerKind + '-' + variable.Name;

                    var handler = _services.GetRequiredServiceByKey<string, IVariableHandler>(handlerKind);

                    // Only handlers already added for this variable are compared, so the first
                    // handler of a uniqueness group wins and the second one throws.
                    if (_variableHandlers.Any(h => h.UniquenessGroupName == handler.UniquenessGroupName && h.VariableName == variable.Name))
                    {
                        throw new InvalidOperationException($"Variable cannot contain more than one handler of type {handler.UniquenessGroupName}");
                    }

                    // Virtual handlers are resolved and pass the uniqueness check but are never
                    // initialized or added, so they never take part in HandleVariable.
                    if (!handler.IsVirtual)
                    {
                        // GetHandlerState reads operative state on each call rather than once, and
                        // returns an empty string when nothing is stored under the key.
                        await handler.InitializeAsync(new HandlerInitializeData
                        {
                            TechnoObjectName = _state.Name,
                            StreamProvider = _streamProvider,
                            GetHandlerState = () => _opState.HandlerStates.TryGetValue(handlerStateKey, out var state) ? state : string.Empty,
                            TemplatedDefinition = templatedDefinition,
                            InstancedDefinition = instancedDefinition
                        });
                        _variableHandlers.Add(handler);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The whole batch is handled before a single persist and a single emit, so one operative write
    /// covers all values.
    /// </summary>
    public async Task SetVariableValue(IReadOnlyCollection<ManualVariableValue> values)
    {
        IReadOnlyCollection<ProcessingVariableValue> processedVariableValues = await HandleVariables(values);

        await PersistVarsAsync(processedVariableValues);

        await EmitVariablesChangedAsync(processedVariableValues);
    }

    /// <summary>
    /// Embedded values are stamped with the current time and Good quality; if a handler stops
    /// processing, nothing is persisted or emitted.
    /// </summary>
    public async Task SetEmbeddedVariableValues(string name, Variant value)
    {
        var variable = await HandleVariable(new ManualVariableValue
        {
            Name = name,
            OriginalUtc = DateTime.UtcNow,
            Quality = (int)OpcDaQuality.Good,
            Value = value
        });

        if (variable == null)
        {
            return;
        }

        var processedVariableValues = new List<ProcessingVariableValue>() { variable };

        await PersistVarsAsync(processedVariableValues);

        await EmitVariablesChangedAsync(processedVariableValues);
    }

    public async Task<IReadOnlyCollection<VariableState>> GetVariableStates()
    {
        return await Task.FromResult(Map(_opState.VariableValues));
    }

    /// <summary>
    /// Returns null for a variable that has never been persisted.
    /// </summary>
    public Task<VariableState?> GetVariableState(string variableName)
    {
        VariableState? result = null;
        if (_opState.VariableValues.TryGetValue(variableName, out var operativeVariableState))
        {
            result = new VariableState
            {
                Name = operativeVariableState.Name,

                OriginalUtc = operativeVariableState.OriginalUtc,
                ProcessedUtc = operativeVariableState.ProcessedUtc,

                Quality = operativeVariableState.Quality,
                Value = operativeVariableState.Value,
            };
        }

        return Task.FromResult(result);
    }

    private async Task PersistVarsAsync(IReadOnlyCollection<ProcessingVariableValue> processedVariableValues)
    {
        // Only values whose IsPersistenceNeeded is still true after the handlers are stored; the
        // operative write is skipped when there are none.
        var persistedItems = processedVariableValues.Where(x => x.IsPersistenceNeeded).ToList();

        foreach (var v in persistedItems)
        {
            _opState.VariableValues[v.Name] = MapToOperativeState(v);
        }

        if (persistedItems.Any())
        {
            await _writeOperativeAsync();
        }
    }

    private async Task<IReadOnlyCollection<ProcessingVariableValue>> HandleVariables(IReadOnlyCollection<ManualVariableValue> manualVariableValues)
    {
        var result = new List<ProcessingVariableValue>();

        foreach (var manualVariable in manualVariableValues)
        {
            var variableValue = await HandleVariable(manualVariable);
            if (variableValue != null)
            {
                result.Add(variableValue);
            }
        }

        return result;
    }

    /// <summary>
    /// ActualValue starts equal to OriginalValue, and the same object goes through the handlers in
    /// ascending HandlerPriority. Each yielded result is applied to operative state at once. The
    /// first result with ProceedProcessing false drops the value and returns null, but results
    /// already applied are not undone here.
    /// </summary>
    private async Task<ProcessingVariableValue?> HandleVariable(ManualVariableValue manualVariable)
    {
        var variableValue = new ProcessingVariableValue
        {
            Name = manualVariable.Name,

            OriginalUtc = manualVariable.OriginalUtc,
            ProcessedUtc = DateTime.UtcNow,

            Quality = manualVariable.Quality,

            OriginalValue = manualVariable.Value,
            ActualValue = manualVariable.Value,

            IsPersistenceNeeded = true
        };

        var handlers = _variableHandlers.Where(x => x.VariableName == manualVariable.Name)
            .OrderBy(x => x.HandlerPriority);

        foreach (var handler in handlers)
        {
            await foreach (var result in handler.ProcessVariableValue(variableValue))
            {
                if (!result.ProceedProcessing)
                {
                    return null;
                }

                result.Apply(_opState);
            }
        }

        return variableValue;
    }

    private static IReadOnlyCollection<VariableState> Map(IDictionary<string, OperativeVariableState> values)
    {
        return values.Values.Select(x => new VariableState
        {
            Name = x.Name,

            OriginalUtc = x.OriginalUtc,
            ProcessedUtc = x.ProcessedUtc,

            Quality = x.Quality,
            Value = x.Value,
        }).ToList();
    }

    public async Task UninitializeAsync()
    {
        // Unsubscribes using the same names and namespaces that SubscribeStreams used, so both
        // subscriptions are removed.
        if (!string.IsNullOrEmpty(_state.ParentTemplate))
            await _streamProvider.UnSubscribeFromAll<TemplateUpdatedEvent>(_state.ParentTemplate, "TemplateStream");

        await _streamProvider.UnSubscribeFromAll<RoutedVariableMessage>(_state.Name, _variableStreamNamespace);
    }

    private async Task SubscribeStreams(string grainName)
    {
        if (!string.IsNullOrEmpty(_state.ParentTemplate))
            await _streamProvider.GetStreamAndSingleSubscribe<TemplateUpdatedEvent>(_state.ParentTemplate, "TemplateStream", this);

        await _streamProvider.GetStreamAndSingleSubscribe<RoutedVariableMessage>(grainName, _variableStreamNamespace, this);
    }

    /// <summary>
    /// An empty collection publishes nothing. ProcessedUtc is restamped at emit time, so it can
    /// differ from the ProcessedUtc stored in operative state.
    /// </summary>
    private async Task EmitVariablesChangedAsync(IReadOnlyCollection<ProcessingVariableValue> variables)
    {
        if (variables.Count > 0)
        {
            var variableMessages = variables.Select(x =>
                new VariableMessage
                {
                    SipHash = SipHash.Hash(_state.Name, x.Name),

                    ObjectName = _state.Name,
                    VariableName = x.Name,

                    OriginalUtc = x.OriginalUtc,
                    ProcessedUtc = DateTime.UtcNow,

                    Quality = x.Quality,
                    Value = x.ActualValue
                })
                .ToArray();

            // Messages go out through the shared batching helper with the fixed arguments shown.
            await Shared.StreamExtensions.OnNextBatchAsync(_variableStream, variableMessages, 128, null, 84996);
        }
    }

    /// <summary>
    /// Sequence tokens are discarded; the batch becomes manual values and is processed as one
    /// SetVariableValue call.
    /// </summary>
    public async Task OnNextAsync(IList<SequentialItem<RoutedVariableMessage>> items)
    {
        var manualVariableValues = items.Select(sequentialItem => sequentialItem.Item)
            .Select(item => new ManualVariableValue
                {
                    Name = item.VariableName,

                    OriginalUtc = item.OriginalUtc,
                    Quality = item.Quality,

                    Value = item.Value
                })
                .ToList();

        await SetVariableValue(manualVariableValues);
    }

    /// <summary>
    /// Replaces the templated definitions wholesale with those from the event. If the rebuild
    /// throws, the in-memory state is already changed but not written.
    /// </summary>
    public async Task OnNextAsync(TemplateUpdatedEvent item, StreamSequenceToken token)
    {
        _state.TemplatedVariables = item.Variables;
        _state.TemplatedHandlers = item.Handlers;

        // Own variables whose names now appear in the template are dropped, e.g. own A and B with
        // a template defining B leave only A.
        _state.Variables = _state.Variables.Where(x => _state.TemplatedVariables.All(y => y.Name != x.Name)).ToList();

        await RebuildVariableHandlersAsync();

        _state.UpdatedUtc = DateTime.UtcNow;
        await _writeStateAsync();
    }

    private static OperativeVariableState MapToOperativeState(ProcessingVariableValue varValue)
    {
        return new OperativeVariableState
        {
            Name = varValue.Name,

            OriginalUtc = varValue.OriginalUtc,
            ProcessedUtc = varValue.ProcessedUtc,

            Quality = varValue.Quality,
            Value = varValue.ActualValue,
        };
    }

    /// <summary>
    /// Stream completion needs no action here.
    /// </summary>
    public Task OnCompletedAsync() => Task.CompletedTask;
    /// <summary>
    /// Stream errors are only logged; this code does not end or renew the subscription.
    /// </summary>
    public Task OnErrorAsync(Exception ex)
    {
        _logger.LogError(ex, "Error at consume stream in VariableHandlerProvider");
        return Task.CompletedTask;
    }
}
