/*
 * Runs one simulated techno instance as an Orleans grain. Create, update and delete persist its
 * SimulatorState, register or unregister it through the techno registry extensions, emit lifecycle
 * events and keep the variable handler provider in step. While Enabled, a timer fires every Sample
 * period and feeds simulated values through SetVariableValue into the handler provider, which also
 * serves variable states. Alarms are read from the separately persisted operative state. The query
 * and update methods first check the persisted state with ThrowIfStateIncorrect.
 */
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Simulator;
using Telvalor.Techno.Contracts.Variable;
using Telvalor.Techno.Shared;
using FluentValidation;
using Microsoft.Extensions.Logging;
using Orleans;
using Orleans.Runtime;
using Orleans.Streams;

namespace Telvalor.Techno.TechnoGrains.Simulator;
/// <summary>
/// The implicit subscription and the handler provider share one stream namespace, so the grain
/// receives its variable stream.
/// </summary>
[ImplicitStreamSubscription(SimulatorVariableStreamNamespaceProvider.SimulatorVariableStreamNamespace)]
public class SimulatorGrain(
    [PersistentState("State", "mainStateStore")] IPersistentState<SimulatorState> state,
    [PersistentState("operativeState", "TechnoOperativeState")]
    IPersistentState<TechnoOperativeState> operativeState,
    IInstanceVariableHandlerProvider handlerProvider,
    IValidator<CreateTechnoInstanceCommandModel> createValidator,
    IValidator<UpdateTechnoCommandModel> updateValidator,
    ILogger<SimulatorGrain> logger) : Grain, ISimulatorGrain
{
    private readonly IPersistentState<SimulatorState> _state = state;
    private readonly IPersistentState<TechnoOperativeState> _operativeState = operativeState;

    private readonly IInstanceVariableHandlerProvider _handlerProvider = handlerProvider;
    private readonly IValidator<CreateTechnoInstanceCommandModel> _createValidator = createValidator;
    private readonly IValidator<UpdateTechnoCommandModel> _updateValidator = updateValidator;
    private readonly ILogger<SimulatorGrain> _logger = logger;
    /// <summary>
    /// Handle of the value-generation timer; disposing it stops generation.
    /// </summary>
    private IDisposable? _timer;
    /// <summary>
    /// Cached "ping" reminder; only CreateAsync and UpdateAsync set it within an activation, so it
    /// is null after a reactivation until DeleteAsync looks it up.
    /// </summary>
    private IGrainReminder? _reminder;
    /// <summary>
    /// Start point for the elapsed time handed to the simulator. It is taken when this grain object
    /// is built, so the simulated curve restarts from zero elapsed after each reactivation.
    /// </summary>
    private readonly DateTime _constructionTime = DateTime.UtcNow;
    private SimulatorState State => _state.State;
    /// <summary>
    /// True once a state record has been written, which separates a created instance from an unused
    /// key.
    /// </summary>
    private bool IsCreated => _state.RecordExists;

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        await base.OnActivateAsync(cancellationToken);

        try
        {
            if (IsCreated)
            {
                // The provider gets a delegate instead of the state value, so it reads whatever
                // _state holds when it uses it.
                await _handlerProvider.Initialize(() => _state, _operativeState, SimulatorVariableStreamNamespaceProvider.SimulatorVariableStreamNamespace);
                if(State.Enabled)
                {
                    // A due time of zero makes the first sample fire at once; later samples follow
                    // every Sample period.
                    _timer = RegisterTimer(GenerateValues, default!,
                        TimeSpan.Zero, State.Sample);
                }
            }
        }
        catch
        {
            // Any activation failure turns generation off in storage before rethrowing, so the
            // next activation does not start the timer again.
            State.Enabled = false;
            await _state.WriteStateAsync();
            throw;
        }
    }
    public async Task CreateAsync(CreateTechnoInstanceCommandModel createCommand)
    {
        if (IsCreated)
        {
            throw new Exception("Grain already exists");
        }
        await _createValidator.ThrowIfValidationFailsAsync(createCommand);

        // The grain's string key becomes the instance Name, and the created and updated times
        // start equal.
        createCommand.ApplyTo(State, this.GetPrimaryKeyString(), DateTime.UtcNow);
        await _state.WriteStateAsync();

        await this.RegisterTechnoGrain(GrainFactory, State.Name, State.DisplayName, typeof(ISimulatorGrain), State.ParentTemplate);

        await this.EmitEventAsync(State.MapToCreatedEvent());
        // Handlers are initialized only after the state holds the new definition, since the
        // provider reads it through the delegate.
        await _handlerProvider.Initialize(() => _state, _operativeState, SimulatorVariableStreamNamespaceProvider.SimulatorVariableStreamNamespace);
        if (State.Enabled)
        {
            _timer = RegisterTimer(GenerateValues, default!,
                TimeSpan.Zero, State.Sample);
            // ReceiveReminder returns at once, so ticks of this reminder do no work of their own.
            _reminder = await this.RegisterOrUpdateReminder("ping", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        _logger.LogInformation("Grain {Name} created", State.Name);
    }

    public async Task UpdateAsync(UpdateTechnoCommandModel updateCommand)
    {
        this.ThrowIfStateIncorrect(_state);
        await _updateValidator.ThrowIfValidationFailsAsync(updateCommand, State);

        updateCommand.ApplyTo(State, DateTime.UtcNow);
        await _state.WriteStateAsync();
        await this.UpdateTechnoGrain(GrainFactory, State.Name, State.DisplayName);

        await this.EmitEventAsync(State.MapToUpdatedEvent());
        // Handlers are rebuilt after the write because the update may have replaced Variables or
        // Handlers.
        await _handlerProvider.RebuildVariableHandlersAsync();

        if (State.Enabled)
        {
            // The old timer is disposed first so a changed Sample does not leave two timers
            // running; the new one fires at once.
            _timer?.Dispose();
            _timer = RegisterTimer(GenerateValues, default!, TimeSpan.Zero, State.Sample);
            _reminder = await this.RegisterOrUpdateReminder("ping", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
        else
        {
            // Disabling only stops the timer.
            _timer?.Dispose();
        }

        _logger.LogInformation("Grain {Name} updated", State.Name);
    }

    public async Task DeleteAsync()
    {
        // Timer and reminder are stopped before the existence check, so even a delete that then
        // throws leaves no generation running. After a reactivation the reminder is looked up.
        _timer?.Dispose();
        _reminder ??= await this.GetReminder("ping");
        if(_reminder is not null)
        {
            await this.UnregisterReminder(_reminder);
            _reminder = null;
        }

        this.ThrowIfStateIncorrect(_state);

        await _handlerProvider.UninitializeAsync();

        await this.UnregisterTechnoGrain(GrainFactory, State.Name);

        // The deleted event is built before ClearStateAsync runs, so it still carries the Name.
        await this.EmitEventAsync(_state.State.MapToDeletedEvent());
        // Both persisted states are cleared, then the activation is released once idle.
        await _state.ClearStateAsync();
        await _operativeState.ClearStateAsync();
        DeactivateOnIdle();

        _logger.LogInformation("Grain {Name} deleted", this.GetPrimaryKeyString());
    }

    public async Task<TechnoProjection> GetProjection()
    {
        this.ThrowIfStateIncorrect(_state);

        await Task.CompletedTask;
        return State.MapToProjection();
    }

    private async Task GenerateValues(object _)
    {
        // A null Simulator ends the tick with an InvalidOperationException.
        var simulator = State.Simulator ?? throw new InvalidOperationException("Cannot simulate values with no simulator");

        var now = DateTime.UtcNow;
        var elapsed = now - _constructionTime;
        // One value is drawn per tick and shared by all simulator variables.
        var value = await simulator.GetNextDouble(elapsed);
        // Only SimVariableDefinition entries get values. Each gets the shared value plus its
        // AmplitudeOffset; for example, a value of 2.5 with an offset of 10 gives 12.5. All values
        // carry the same timestamp and quality 0.
        var variableValues = State.Variables.OfType<SimVariableDefinition>().Select(x => new ManualVariableValue
        {
            Name = x.Name,
            Value = new(x.AmplitudeOffset + value),
            OriginalUtc = now,
            Quality = 0
        }).ToList();
        // Values go through the public SetVariableValue, so they pass the same state check as
        // external writes.
        await SetVariableValue(variableValues);
    }

    public async Task<IReadOnlyCollection<VariableState>> GetVariableStates()
    {
        this.ThrowIfStateIncorrect(_state);

        return await _handlerProvider.GetVariableStates();
    }
    public async Task<VariableState> GetVariableState(string variableName)
    {
        this.ThrowIfStateIncorrect(_state);

        return await _handlerProvider.GetVariableState(variableName);
    }

    public Task<IReadOnlyCollection<AlarmMessage>> GetActiveAlarms()
    {
        this.ThrowIfStateIncorrect(_state);

        // ToArray copies the alarms, so the caller gets a snapshot and not a view of the operative
        // state.
        return Task.FromResult<IReadOnlyCollection<AlarmMessage>>(_operativeState.State.ActiveAlarms.Values.ToArray());
    }

    public async Task SetVariableValue(IReadOnlyCollection<ManualVariableValue> values)
    {
        this.ThrowIfStateIncorrect(_state);

        await _handlerProvider.SetVariableValue(values);
    }

    public Task ReceiveReminder(string reminderName, TickStatus status)
    {
        return Task.CompletedTask;
    }
}
