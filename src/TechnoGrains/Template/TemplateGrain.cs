/*
 * Keeps one persisted template per grain key. Create and update validate the command, write state,
 * sync the template registry and emit an event. Delete unregisters and emits before clearing
 * state. Instance creation resolves the grain interface for the template's Kind and seeds a new
 * grain with the template's handlers and variables.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Template;
using Telvalor.Techno.Contracts.Template.Events;
using Telvalor.Techno.Contracts.Template.Projections;
using Telvalor.Techno.Shared;
using Orleans;
using Orleans.Core;
using Orleans.Runtime;
using Orleans.Streams;

namespace Telvalor.Techno.TechnoGrains.Template;

public class TemplateGrain : Grain, ITemplateGrain {
    private readonly ITechnoGrainKindResolverGrain _kindResolver;
    private readonly IPersistentState<TemplateState> _state;
    private readonly IValidator<CreateTemplateTechnoCommandModel> _createValidator;
    private readonly IValidator<UpdateTechnoCommandModel> _updateValidator;
    private readonly ILogger<TemplateGrain> _logger;

    public TemplateGrain(
        [PersistentState("State", "mainStateStore")]
        IPersistentState<TemplateState> state,
        ITechnoGrainKindResolverGrain kindResolver,
        IValidator<CreateTemplateTechnoCommandModel> createValidator,
        IValidator<UpdateTechnoCommandModel> updateValidator,
        ILogger<TemplateGrain> logger) {
        _state = state;
        _kindResolver = kindResolver;
        _createValidator = createValidator;
        _updateValidator = updateValidator;
        _logger = logger;
    }


    private TemplateState State => _state.State;
    private bool IsCreated => _state.RecordExists;


    public async Task CreateAsync(CreateTemplateTechnoCommandModel createCommand) {
        // RecordExists reflects storage, so a second CreateAsync on the same key fails, even after
        // reactivation.
        if (IsCreated) {
            throw new Exception("Grain already exists");
        }

        // Validation runs before ApplyTo, so a rejected command leaves State untouched.
        await _createValidator.ThrowIfValidationFailsAsync(createCommand);
        TemplateGrainMapper.ApplyTo(createCommand, State, this.GetPrimaryKeyString(), DateTime.UtcNow);

        // State is written before registration and the created event; if either later step throws,
        // the record already exists and a repeated CreateAsync is refused.
        await _state.WriteStateAsync();
        await this.RegisterTemplateGrain(GrainFactory, State.Name, State.DisplayName, State.Kind, typeof(ITemplateGrain));
        await this.EmitEventAsync(TemplateGrainMapper.MapToCreatedEvent(State));
        _logger.LogInformation("Grain {Name} created", this.GetPrimaryKeyString());
    }


    public async Task UpdateAsync(UpdateTechnoCommandModel updateCommand) {
        _state.ThrowIfStateIncorrect();
        // The current state is passed so the update can be checked against it.
        await _updateValidator.ThrowIfValidationFailsAsync(updateCommand, State);
        CommonMapper.ApplyTo(updateCommand, State, DateTime.UtcNow);

        await _state.WriteStateAsync();
        await this.UpdateTemplateGrain(GrainFactory, State.Name, State.DisplayName);

        var updatedEvent = TemplateGrainMapper.MapToUpdatedEvent(State);
        await this.EmitEventAsync(updatedEvent);
        // The update also goes on "TemplateStream" keyed by this template's primary key, so
        // subscribers to one template receive only its updates.
        await this.GetStreamProvider("StreamProvider")
            .GetStream<TemplateUpdatedEvent>(StreamId.Create("TemplateStream", this.GetPrimaryKeyString()))
            .OnNextAsync(updatedEvent);

        _logger.LogInformation("Grain {Name} updated", State.Name);
    }

    public async Task DeleteAsync() {
        _state.ThrowIfStateIncorrect();
        // Unregistering and mapping the deleted event happen before ClearStateAsync, while State
        // still holds the template's data.
        await this.UnregisterTemplateGrain(GrainFactory, State.Name);
        await this.EmitEventAsync(TemplateGrainMapper.MapToDeletedEvent(State));
        await _state.ClearStateAsync();
        // A later call gets a fresh activation that reloads state from storage.
        DeactivateOnIdle();
        _logger.LogInformation("Grain {Name} deleted", this.GetPrimaryKeyString());
    }

    public async Task<TechnoProjection> GetProjection() {
        _state.ThrowIfStateIncorrect();
        await Task.CompletedTask;
        return TemplateGrainMapper.MapToTemplateProjection(State);
    }

    public async Task<ITechnoInstanceGrain> CreateInstanceAsync(string name, CreateTechnoInstanceCommandModel model) {
        // The kind comes from state, so an uncreated template is refused like in the other calls.
        _state.ThrowIfStateIncorrect();
        var grainInterface = await _kindResolver.GetGrainInterfaceForKind(State.Kind);
        var grain = GrainFactory.GetGrain(grainInterface, name) as ITechnoInstanceGrain;

        // For name "pump-1" with no DisplayName, the instance gets DisplayName "pump-1", an empty
        // Description, this template's key as ParentTemplate, and the template's current handlers
        // and variables as templated ones.
        model = model with {
            DisplayName = model.DisplayName ?? name,
            Description = model.Description ?? string.Empty,
            ParentTemplate = this.GetPrimaryKeyString(),
            TemplatedHandlers = State.Handlers,
            TemplatedVariables = State.Variables,
            Variables = model.Variables,
            Handlers = model.Handlers
        };

        await grain.CreateAsync(model);
        return grain;
    }
}
