/*
 * Runs one scope as a persistent Orleans grain: a named object that groups member objects, keeps
 * their alarms and exposes variables through a handler provider. Create validates a command,
 * writes the definition, registers the grain and emits an event before setting up handlers and the
 * alarm subscription. Activation repeats that setup only once a record exists, and delete undoes
 * it before clearing both stores. Membership lives in ScopeMembers and is mirrored in the
 * hierarchy grain, with each added member first detached from its old parent. Alarms from members
 * are re-published under this scope's name, tracked until an Ok arrives, and counted into embedded
 * variables.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Exceptions;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Hierarchy;
using Telvalor.Techno.Contracts.ProjectRegistry;
using Telvalor.Techno.Contracts.Scope;
using Telvalor.Techno.Contracts.Scope.Events;
using Telvalor.Techno.Contracts.Variable;
using Telvalor.Techno.Shared;
using Orleans;
using Orleans.Runtime;
using Orleans.Streams;

namespace Telvalor.Techno.TechnoGrains.Scope;

/// <summary>
/// Orleans implicitly subscribes each activation to streams in this namespace whose key matches the
/// grain id; the alarm stream is joined separately, during activation and creation.
/// </summary>
[ImplicitStreamSubscription(ScopeVariableStreamNamespaceProvider.ScopeVariableStreamNamespace)]
public class ScopeGrain : Grain, IScopeGrain, IAsyncObserver<AlarmMessage>
{
    private readonly IInstanceVariableHandlerProvider _handlerProvider;
    /// <summary>
    /// Definition data (name, members, variables) lives in mainStateStore, while alarms and
    /// variable values live in a separate store, so alarm traffic writes only the operative record.
    /// </summary>
    private readonly IPersistentState<ScopeState> _state;
    private readonly IPersistentState<TechnoOperativeState> _operativeState;
    private readonly IValidator<CreateTechnoInstanceCommandModel> _createValidator;
    private readonly IValidator<UpdateTechnoCommandModel> _updateValidator;
    private readonly ILogger<ScopeGrain> _logger;

    public ScopeGrain(
        [PersistentState("State", "mainStateStore")]
        IPersistentState<ScopeState> state,
        [PersistentState("operativeState", "TechnoOperativeState")]
        IPersistentState<TechnoOperativeState> operativeState,
        IInstanceVariableHandlerProvider handlerProvider,
        IValidator<CreateTechnoInstanceCommandModel> createValidator,
        IValidator<UpdateTechnoCommandModel> updateValidator,
        ILogger<ScopeGrain> logger)
    {
        _state = state;
        _operativeState = operativeState;
        _handlerProvider = handlerProvider;
        _createValidator = createValidator;
        _updateValidator = updateValidator;
        _logger = logger;
    }

    private ScopeState State => _state.State;

    /// <summary>
    /// True once a first write has happened, and false again after ClearStateAsync in DeleteAsync.
    /// </summary>
    private bool IsCreated => _state.RecordExists;

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // An activation with no record skips handler setup and the alarm subscription; CreateAsync
        // performs both itself after its first write.
        if (IsCreated)
        {
            await _handlerProvider.Initialize(() => _state, _operativeState, ScopeVariableStreamNamespaceProvider.ScopeVariableStreamNamespace);
            await Helpers.GetStreamAndSingleSubscribe<AlarmMessage>(this.GetStreamProvider("StreamProvider"), Guid.Empty, "AlarmStream", this);
        }

        await base.OnActivateAsync(cancellationToken);
    }

    public async Task CreateAsync(CreateTechnoInstanceCommandModel createCommand)
    {
        if (IsCreated)
            throw new Exception("Grain already exists");

        await _createValidator.ThrowIfValidationFailsAsync(createCommand);

        createCommand.ApplyTo(State, this.GetPrimaryKeyString(), DateTime.UtcNow);
        await _state.WriteStateAsync();

        await this.RegisterTechnoGrain(GrainFactory, State.Name, State.DisplayName, typeof(IScopeGrain), State.ParentTemplate);
        await this.EmitEventAsync(State.MapToCreatedEvent());
        // Handlers and the alarm subscription are set up only after the definition is written and
        // the created event is emitted.
        await _handlerProvider.Initialize(() => _state, _operativeState, ScopeVariableStreamNamespaceProvider.ScopeVariableStreamNamespace);
        await Helpers.GetStreamAndSingleSubscribe<AlarmMessage>(this.GetStreamProvider("StreamProvider"), Guid.Empty, "AlarmStream", this);
        _logger.LogInformation("Grain {Name} created", this.GetPrimaryKeyString());
    }

    public async Task UpdateAsync(UpdateTechnoCommandModel updateCommand)
    {
        _state.ThrowIfStateIncorrect();
        // Validation runs before anything changes, so a failure leaves state, registry and
        // handlers untouched.
        await _updateValidator.ThrowIfValidationFailsAsync(updateCommand, State);

        updateCommand.ApplyTo(State, DateTime.UtcNow);
        await _state.WriteStateAsync();

        await this.UpdateTechnoGrain(GrainFactory, State.Name, State.DisplayName);
        await this.EmitEventAsync(_state.State.MapToUpdatedEvent());
        // Handlers are rebuilt after the write, from the state holder the provider was given at
        // initialization.
        await _handlerProvider.RebuildVariableHandlersAsync();
        _logger.LogInformation("Grain {Name} updated", State.Name);
    }

    public async Task DeleteAsync()
    {
        _state.ThrowIfStateIncorrect();
        // Teardown runs while the record still exists: handlers and the alarm subscription go
        // first, then the registry entry and the deleted event, which both read State.Name, and
        // only then are both stores cleared.
        await _handlerProvider.UninitializeAsync();
        await Helpers.UnSubscribeFromAll<AlarmMessage>(this.GetStreamProvider("StreamProvider"), Guid.Empty, "AlarmStream");
        await this.UnregisterTechnoGrain(GrainFactory, State.Name);
        await this.EmitEventAsync(State.MapToDeletedEvent());

        await _state.ClearStateAsync();
        await _operativeState.ClearStateAsync();
        // With the record cleared, the next activation for this key finds no record and skips
        // setup in OnActivateAsync.
        DeactivateOnIdle();
        _logger.LogInformation("Grain {Name} deleted", this.GetPrimaryKeyString());
    }

    public Task<TechnoProjection> GetProjection()
    {
        _state.ThrowIfStateIncorrect();
        return Task.FromResult(State.MapToProjection());
    }

    public async Task<IReadOnlyCollection<VariableState>> GetVariableStates()
    {
        _state.ThrowIfStateIncorrect();
        return await _handlerProvider.GetVariableStates();
    }

    public async Task<VariableState?> GetVariableState(string variableName)
    {
        _state.ThrowIfStateIncorrect();
        return await _handlerProvider.GetVariableState(variableName);
    }

    public Task<IReadOnlyCollection<AlarmMessage>> GetActiveAlarms()
    {
        _state.ThrowIfStateIncorrect();
        return Task.FromResult<IReadOnlyCollection<AlarmMessage>>(_operativeState.State.ActiveAlarms.Values.ToArray());
    }

    public async Task SetVariableValue(IReadOnlyCollection<ManualVariableValue> values)
    {
        _state.ThrowIfStateIncorrect();
        await _handlerProvider.SetVariableValue(values);
    }

    public async Task AddMembers(IReadOnlyCollection<string> memberNames)
    {
        _state.ThrowIfStateIncorrect();
        // All three checks (self, ancestor, unknown name) run before any change, so one bad name
        // rejects the whole batch. Example: scope S under A under B; AddMembers([X, A]) throws at
        // the ancestor check with nothing detached or added.
        if (memberNames.Any(technoName => technoName == State.Name))
        {
            throw new ScopeHierarchyException("Moving object to itself is forbidden");
        }
        
        var hierarchy = GrainFactory.GetGrain<IHierarchyGrain>(Guid.Empty);
        var ancestors = await hierarchy.GetAncestorNames(State.Name);
        if (memberNames.Any(technoName => ancestors.Any(x => x == technoName)))
        {
            throw new ScopeHierarchyException("Moving object to one of its children is forbidden");
        }
        
        var registry = GrainFactory.GetGrain<IProjectRegistryGrain>(Guid.Empty);
        foreach (var member in memberNames)
        {
            var details = await registry.GetGrainDetailsByName(member);
            if (details == null)
                throw new ScopeHierarchyException("Unknown object " + member);
        }
        
        // Detaching happens before adding. If this scope is already the parent, the member is
        // removed and then added back, and the hierarchy is updated again; that removal is a local
        // call, as this grain can't answer a call to itself while it runs this one.
        foreach (var member in memberNames)
        {
            var currentParent = await hierarchy.GetParent(member);
            if (currentParent != null)
            {
                if (currentParent.Name == State.Name)
                    await RemoveMember(new[] { member });
                else
                    await GrainFactory.GetGrain<IScopeGrain>(currentParent.Name).RemoveMember(new[] { member });
                await hierarchy.OnTechnoParentRemoved(member);
            }
        }
        
        // HashSet.Add returns false for a name already in the set, so a repeated name such as [X,
        // X] adds X once, emits one event and calls the hierarchy once; state is written only if
        // at least one name was new.
        var needSaveState = false;
        foreach (var member in memberNames)
        {
            if (State.ScopeMembers.Add(member))
            {
                needSaveState = true;
                await hierarchy.OnTechnoChildAdded(State.Name, member);
                await this.EmitEventAsync(new ScopeMemberAddedEvent(State.Name, typeof(ScopeGrain).FullName!, member));
            }
        }

        if (needSaveState)
        {
            State.UpdatedUtc = DateTime.UtcNow;
            await _state.WriteStateAsync();
        }
    }

    public async Task<IReadOnlyCollection<string>> GetMembers()
    {
        _state.ThrowIfStateIncorrect();
        // Awaiting a completed task only lets the method be async; ToList hands back a copy of the
        // member set.
        await Task.CompletedTask;
        return State.ScopeMembers.ToList();
    }

    /// <summary>
    /// Names not in the set are skipped with no hierarchy call or event; AddMembers calls this
    /// directly when the scope is already the member's parent.
    /// </summary>
    public async Task RemoveMember(IReadOnlyCollection<string> memberNames)
    {
        _state.ThrowIfStateIncorrect();
        var hierarchy = GrainFactory.GetGrain<IHierarchyGrain>(Guid.Empty);
        var needSaveState = false;
        foreach (var member in memberNames)
        {
            if (State.ScopeMembers.Remove(member))
            {
                needSaveState = true;
                await hierarchy.OnTechnoParentRemoved(member);
                await this.EmitEventAsync(new ScopeMemberRemovedEvent(State.Name, typeof(ScopeGrain).FullName!, member));
            }
        }

        if (needSaveState)
        {
            State.UpdatedUtc = DateTime.UtcNow;
            await _state.WriteStateAsync();
        }
    }

    public async Task OnNextAsync(AlarmMessage item, StreamSequenceToken? token = null)
    {
        // Each scope re-emits with itself as emitter, so alarms climb one level per scope: X
        // raises, S containing X re-emits as S, P containing S re-emits as P, and S drops its own
        // copy here because AddMembers forbids a scope containing itself.
        if (!State.ScopeMembers.Contains(item.EmitterTechnoName))
        {
            return;
        }
        var alarmStream = this.GetStreamProvider("StreamProvider").GetStream<AlarmMessage>(StreamId.Create("AlarmStream", Guid.Empty));
        // The copy keeps the alarm id, kind, source, message and priority, and replaces the time
        // with now and the emitter with this scope.
        var alarmMessage = new AlarmMessage
        {
            AlarmId = item.AlarmId,
            VariableName = item.VariableName,
            AlarmKind = item.AlarmKind,
            When = DateTime.UtcNow,
            SourceTechnoName = item.SourceTechnoName,
            EmitterTechnoName = this.GetPrimaryKeyString(),
            Message = item.Message,
            Priority = item.Priority
        };
        switch (alarmMessage.AlarmKind)
        {
            case AlarmMessage.Kind.Alarm:
                // Keyed by AlarmId, so a repeated Alarm with the same id replaces the entry and
                // the count stays the same.
                _operativeState.State.ActiveAlarms[alarmMessage.AlarmId] = alarmMessage;
                await _operativeState.WriteStateAsync();
                break;
            case AlarmMessage.Kind.Ok:
                // An Ok for an id not held here removes nothing and skips the write, but is still
                // forwarded below.
                if (_operativeState.State.ActiveAlarms.Remove(alarmMessage.AlarmId))
                {
                    await _operativeState.WriteStateAsync();
                }
                break;
            case AlarmMessage.Kind.VariableValue:
                // A change alarm's value report changes none of the active alarms; it is only
                // forwarded.
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(alarmMessage.AlarmKind), alarmMessage.AlarmKind, "Unknown alarm kind");
        }
        await alarmStream.OnNextAsync(alarmMessage);
        
        // Counts are pushed after every handled message; SetEmbeddedVariable drops a push that
        // matches the stored value.
        var activeAlarmsCount = _operativeState.State.ActiveAlarms.Count;
        await SetEmbeddedVariable(ScopeState.ActiveAlarmsCountVarName, new Variant(activeAlarmsCount));

        var ticketedAlarmsCount = _operativeState.State.ActiveAlarms.Count;
        await SetEmbeddedVariable(ScopeState.TicketedAlarmsCountVarName, new Variant(ticketedAlarmsCount));
    }

    private async Task SetEmbeddedVariable(string name, Variant value)
    {
        // A missing entry, as before the first push, always goes through. Example: with 2 stored
        // and a new count of 2 after an Ok for an unknown id, no call is made.
        if (_operativeState.State.VariableValues.TryGetValue(name, out var variableState))
        {
            if (value != variableState.Value)
            {
                await _handlerProvider.SetEmbeddedVariableValues(name, value);
            }
        }
        else
        {
            await _handlerProvider.SetEmbeddedVariableValues(name, value);
        }
    }

    /// <summary>
    /// Completion and errors of the alarm stream are ignored; no resubscription happens here.
    /// </summary>
    public Task OnCompletedAsync()
    {
        return Task.CompletedTask;
    }

    public Task OnErrorAsync(Exception ex)
    {
        return Task.CompletedTask;
    }
}
