/*
 * Runs one persisted instance keyed by the grain's string key, with its definition in one storage
 * and its alarm data in another. Create, update and delete first change the stored definition.
 * Each then reports to the project registry, emits an event, and starts, rebuilds or stops the
 * variable handler provider. Activation restarts the handlers only when a record already exists,
 * so a fresh key stays idle until CreateAsync. Every other call passes the shared state guard
 * first.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Basic;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Variable;
using Telvalor.Techno.Shared;
using Orleans.Runtime;
using Orleans.Streams;

namespace Telvalor.Techno.TechnoGrains.Basic;

/// <summary>
/// Implicit subscription lets streams in this namespace activate the grain, and the same constant
/// is passed to the handler provider.
/// </summary>
[ImplicitStreamSubscription(BasicVariableStreamNamespaceProvider.BasicVariableStreamNamespace)]
public class BasicGrain : Grain, IBasicGrain
{
    private readonly IInstanceVariableHandlerProvider _handlerProvider;
    private readonly IPersistentState<TechnoState> _state;
    private readonly IPersistentState<TechnoOperativeState> _operativeState;
    private readonly IValidator<CreateTechnoInstanceCommandModel> _createValidator;
    private readonly IValidator<UpdateTechnoCommandModel> _updateValidator;
    private readonly ILogger<BasicGrain> _logger;

    public BasicGrain(
        [PersistentState(
            stateName: "State",
            storageName: "mainStateStore"
        )]
            IPersistentState<TechnoState> state,
        [PersistentState(
            stateName: "operativeState",
            storageName: "TechnoOperativeState"
        )]
            IPersistentState<TechnoOperativeState> operativeState,
        IInstanceVariableHandlerProvider handlerProvider,
        IValidator<CreateTechnoInstanceCommandModel> createValidator,
        IValidator<UpdateTechnoCommandModel> updateValidator,
        ILogger<BasicGrain> logger)
    {
        _state = state;
        _operativeState = operativeState;
        _handlerProvider = handlerProvider;
        _createValidator = createValidator;
        _updateValidator = updateValidator;
        _logger = logger;
    }

    private TechnoState State => _state.State;
    /// <summary>
    /// Becomes true once a record has been written to storage, and CreateAsync uses it to reject a
    /// second create.
    /// </summary>
    private bool IsCreated => _state.RecordExists;

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        if (IsCreated)
        {
            await _handlerProvider.Initialize(
                () => _state,
                _operativeState,
                BasicVariableStreamNamespaceProvider.BasicVariableStreamNamespace
            );
        }

        await base.OnActivateAsync(cancellationToken);
    }

    public async Task CreateAsync(CreateTechnoInstanceCommandModel createCommand)
    {
        if (IsCreated)
        {
            throw new Exception("Grain already exists");
        }

        await _createValidator.ThrowIfValidationFailsAsync(createCommand);
        // The grain's string key becomes the instance name, and one UtcNow value stamps both the
        // created and the updated time.
        createCommand.ApplyTo(State, this.GetPrimaryKeyString(), DateTime.UtcNow);

        await _state.WriteStateAsync();
        // Registration and the created event come after the write, so both describe state that is
        // already persisted.
        await this.RegisterTechnoGrain(
            GrainFactory,
            State.Name,
            State.DisplayName,
            typeof(IBasicGrain),
            State.ParentTemplate
        );
        await this.EmitEventAsync(State.MapToCreatedEvent());

        // Handlers start last, after the new variables and handlers are stored; activation repeats
        // this step on later loads.
        await _handlerProvider.Initialize(
            () => _state,
            _operativeState,
            BasicVariableStreamNamespaceProvider.BasicVariableStreamNamespace
        );
        _logger.LogInformation("Grain created");
    }

    public async Task UpdateAsync(UpdateTechnoCommandModel updateCommand)
    {
        _state.ThrowIfStateIncorrect();
        // The validator also receives the current state, so its rules can compare the command
        // against what is stored.
        await _updateValidator.ThrowIfValidationFailsAsync(updateCommand, State);

        updateCommand.ApplyTo(State, DateTime.UtcNow);
        await _state.WriteStateAsync();

        await this.UpdateTechnoGrain(
            GrainFactory,
            State.Name,
            State.DisplayName
        );
        await this.EmitEventAsync(State.MapToUpdatedEvent());
        // Handlers are rebuilt after the write, so they pick up the updated variable and handler
        // definitions.
        await _handlerProvider.RebuildVariableHandlersAsync();

        _logger.LogInformation("Grain {Name} updated", State.Name);
    }

    public async Task DeleteAsync()
    {
        _state.ThrowIfStateIncorrect();

        // Handlers stop before anything is cleared, while the stored definition is still readable.
        await _handlerProvider.UninitializeAsync();
        await this.UnregisterTechnoGrain(GrainFactory, State.Name);
        // The deleted event is built before ClearStateAsync because it reads State.Name.
        await this.EmitEventAsync(State.MapToDeletedEvent());
        await _state.ClearStateAsync();
        await _operativeState.ClearStateAsync();

        // Deactivation waits until this call ends; a later call reactivates with no record, so a
        // new create is accepted.
        DeactivateOnIdle();
        // The key is logged because the state was just cleared; it equals the name set at
        // creation.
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

        // Copies the alarm dictionary's values into an array, so callers get a snapshot rather
        // than the live collection.
        return Task.FromResult<IReadOnlyCollection<AlarmMessage>>(
            _operativeState.State
                .ActiveAlarms.Values.ToArray()
        );
    }

    public async Task SetVariableValue(IReadOnlyCollection<ManualVariableValue> values)
    {
        _state.ThrowIfStateIncorrect();

        await _handlerProvider.SetVariableValue(values);
    }
}
