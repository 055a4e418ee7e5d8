/*
 * Routes variable values between object instances in one project. The grain keeps a routing table
 * that maps a source object and variable to destination objects and variables. It builds that
 * table from instance created, updated and deleted events on the project repository stream. Each
 * batch from the variable stream is then fanned out to the destinations' streams. The stream key
 * and the project registry key are both the grain's primary key, so there is one router per
 * project.
 */
namespace Telvalor.Techno.VariableRouter;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Orleans.Runtime;
using Orleans.Streams;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Events;
using Telvalor.Techno.Contracts.Events.InstanceEvents;
using Telvalor.Techno.Contracts.Exchange;
using Microsoft.Extensions.DependencyInjection;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.ProjectRegistry;
using Telvalor.Techno.Handler;
using Telvalor.Techno.Handler.IoHandler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Contracts.Streams;
using Telvalor.Techno.Contracts.Variable;

/// <summary>
/// One routing target: the object and variable that receive a value, and the stream namespace under
/// which that object's stream is published.
/// </summary>
internal record RouterDestination(string DestinationObjectName, string DestinationVariableName, string DestinationStreamNamespace);
/// <summary>
/// Both implicit subscriptions use the namespaces that OnActivateAsync subscribes to, keyed by this
/// grain's primary key.
/// </summary>
[ImplicitStreamSubscription("ProjectRepositoryStream")]
[ImplicitStreamSubscription("VariableStream")]
public class VariableRouterGrain : Orleans.Grain, IVariableRouterGrain, IAsyncBatchObserver<VariableMessage>, IAsyncObserver<ITechnoEvent>
{
    private readonly ILogger<VariableRouterGrain> _log;
    private readonly IGrainFactory _grainFactory;
    private readonly IVariableHandler _ioHandler;
    private readonly IVariableStreamNamespaceResolver _streamNamespaceResolver;
    /// <summary>
    /// This wraps the injected repository. Init is awaited in OnActivateAsync before either stream
    /// subscription is made.
    /// </summary>
    private FastVariableRouterRepository _repository;

    public VariableRouterGrain(
        ILogger<VariableRouterGrain> log,
        IGrainFactory grainFactory,
        IServiceProvider services,
        IVariableStreamNamespaceResolver streamNamespaceResolver,
        IVariableRouterRepository repository)
    {
        _log = log;
        _grainFactory = grainFactory;
        _streamNamespaceResolver = streamNamespaceResolver;
        // The IO handler is resolved as a keyed service under IoHandler.Kind.
        // GetRequiredServiceByKey throws if no such registration exists, which fails construction.
        _ioHandler = services.GetRequiredServiceByKey<string, IVariableHandler>(IoHandler.Kind);
        _repository = new FastVariableRouterRepository(repository);
    }

    /// <summary>
    /// Does no work. Calling any grain method activates the grain, which runs OnActivateAsync.
    /// </summary>
    public Task Warm()
    {
        return Task.CompletedTask;
    }

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        await _repository.Init();
        var streamProvider = this.GetStreamProvider("StreamProvider");
        await streamProvider.GetStreamAndSingleSubscribe(this.GetPrimaryKey(),
            "VariableStream", (IAsyncBatchObserver<VariableMessage>) this);
        await streamProvider.GetStreamAndSingleSubscribe(this.GetPrimaryKey(),
            "ProjectRepositoryStream", (IAsyncObserver<ITechnoEvent>) this);
        await base.OnActivateAsync(cancellationToken);
    }

    public async Task OnNextAsync(IList<SequentialItem<VariableMessage>> items)
    {
        try
        {
            var streamProvider = this.GetStreamProvider("StreamProvider");
            // Routed messages are grouped by destination (stream namespace, object name) so that
            // each destination stream gets one batch. For example, two source variables both
            // routed to object Tank in namespace N end up in one list.
            var messagesByDestinationName = new Dictionary<(string ObjectNamespace, string Name), List<RoutedVariableMessage>>(items.Count);
            foreach (var item in items)
            {
                var message = item.Item;
                // A message with no registered destinations adds nothing and is silently dropped.
                var destinations = _repository.GetDestinations(message.ObjectName, message.VariableName);
                foreach (var destination in destinations)
                {
                    // Only the variable name is renamed to the destination's name. Timestamps,
                    // quality and value are carried over unchanged.
                    var routedMessage = new RoutedVariableMessage()
                    {
                        VariableName = destination.DestinationVariableName,
                        OriginalUtc = message.OriginalUtc,
                        ProcessedUtc = message.ProcessedUtc,
                        Quality = message.Quality,
                        Value = message.Value
                    };
                    if (messagesByDestinationName.ContainsKey((destination.DestinationStreamNamespace, destination.DestinationObjectName)))
                    {
                        messagesByDestinationName[(destination.DestinationStreamNamespace, destination.DestinationObjectName)].Add(routedMessage);
                    }
                    else
                    {
                        messagesByDestinationName[(destination.DestinationStreamNamespace, destination.DestinationObjectName)] = new List<RoutedVariableMessage>() { routedMessage };
                    }
                }
            }
            
            // The groups are published one after another. If a publish throws, the catch logs the
            // error, no later groups are sent, and the batch is not retried.
            foreach (var key in messagesByDestinationName.Keys)
            {
                await streamProvider
                    .GetStream<RoutedVariableMessage>(StreamId.Create(key.ObjectNamespace, key.Name))
                    .OnNextBatchAsync(messagesByDestinationName[key], 128, null, 84996);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error at consume variableStream in the VariableRouter");
        }
    }
    
    public async Task OnNextAsync(ITechnoEvent grainEvent, StreamSequenceToken token)
    {
        try
        {
            switch (grainEvent)
            {
                case ITechnoInstanceCreatedEvent message:
                    await FillRecords(grainEvent, message.Variables, message.TemplatedVariables, message.Handlers,
                        message.TemplatedHandlers);
                    break;
                // An update is applied only when all four collections are present. The old routes
                // for this grain are cleared first, so the routes are rebuilt from the new
                // definitions rather than added on top.
                case ITechnoInstanceUpdatedEvent updEvt
                    when updEvt.Variables != null && updEvt.TemplatedVariables != null &&
                         updEvt.Handlers != null && updEvt.TemplatedHandlers != null:
                    await _repository.CleanDestinationAsync(grainEvent.GrainName);
                    await FillRecords(grainEvent, updEvt.Variables, updEvt.TemplatedVariables, updEvt.Handlers,
                        updEvt.TemplatedHandlers);
                    break;
                // Updates missing any collection are ignored and leave existing routes unchanged.
                case ITechnoInstanceUpdatedEvent:
                    break;
                case ITechnoInstanceDeletedEvent:
                    // Calls RemoveSourceAsync and CleanDestinationAsync with the deleted grain's
                    // name.
                    await _repository.RemoveSourceAsync(grainEvent.GrainName);
                    await _repository.CleanDestinationAsync(grainEvent.GrainName);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error at consume repositoryStream in the VariableRouter");
        }
    }

    public Task OnCompletedAsync() => Task.CompletedTask;

    /// <summary>
    /// Errors are only logged, with no resubscription or rethrow.
    /// </summary>
    public Task OnErrorAsync(Exception ex)
    {
        _log.LogError(ex, "Error at consume stream in VariableRouter");
        return Task.CompletedTask;
    }
    
    private async Task FillRecords(ITechnoEvent grainEvent, IReadOnlyCollection<VariableDefinition> variables,
        IReadOnlyCollection<VariableDefinition> templatedVariables, IReadOnlyCollection<HandlerDefinition> handlers,
        IReadOnlyCollection<HandlerDefinition> templatedHandlers)
    {
        // A route is considered only for variables that have an IO handler definition, from either
        // the templated or the instance handlers. A name present in both variable lists is
        // processed twice.
        foreach (var variable in variables.Concat(templatedVariables))
        {
            var templatedInputOutput = templatedHandlers.GetInputOutput(variable.Name);
            var instancedInputOutput = handlers.GetInputOutput(variable.Name);
            if (templatedInputOutput != null || instancedInputOutput != null)
            {
                await CreateIoRecord(grainEvent, templatedInputOutput, instancedInputOutput);
            }
        }
    }

    private async Task CreateIoRecord(ITechnoEvent message, HandlerDefinition templatedDefinition,
        HandlerDefinition instancedDefinition)
    {
        // The templated and instance definitions are merged by the IO handler, then its parameters
        // are copied into an IoDefinition. No route is added unless reading is enabled and
        // ReadFrom is non-blank.
        var mergedDefinition = _ioHandler.MergeDefinitions(templatedDefinition, instancedDefinition);
        var ioDefinition = new IoDefinition();
        HandlerHelpers.FillDefinition(_ioHandler.HandlerParams, mergedDefinition.HandlerParamValues, ioDefinition);
        if (!ioDefinition.EnableReadFrom)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ioDefinition.ReadFrom))
        {
            return;
        }

        // ReadFrom is split on dots, taking the first part as the object and the last as the
        // variable. For example, Pump1.Speed gives Pump1 and Speed; A.B.C gives A and C; Speed
        // with no dot gives Speed for both.
        var objectName = ioDefinition.ReadFrom.Split(".").First();
        var fromVar = ioDefinition.ReadFrom.Split(".").Last();
        var grain = _grainFactory.GetGrain<IProjectRegistryGrain>(this.GetPrimaryKey());
        var grainToWatch = await grain.GetGrainDetailsByName(objectName);
        // If the source object is unknown to the project registry, no route is added.
        if (grainToWatch == null)
        {
            return;
        }
        var nameSpace = _streamNamespaceResolver.GetNamespace(message.GrainType);
        // Registers the watched object's variable as the source, and this event's grain and merged
        // variable as the destination. The stream namespace is derived from the destination grain
        // type.
        await _repository.AddDestinationAsync(grainToWatch.GrainName, fromVar, message.GrainName, mergedDefinition.VariableName, nameSpace);
    }
}
