/*
 * Maps simulator command models onto SimulatorState, and maps that state to lifecycle events and
 * the read projection. Create fills every base field and, only for a simulator-specific command,
 * the Enabled, Simulator and Sample fields. Update always overwrites the display name and
 * description, but keeps existing values wherever the command leaves a field null. The event and
 * projection mappers copy state fields positionally into record constructors, and the events name
 * SimulatorGrain's full type name as their source type.
 */
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Simulator;
using Telvalor.Techno.Contracts.Simulator.CommandModels;
using Telvalor.Techno.Contracts.Simulator.Events;

namespace Telvalor.Techno.TechnoGrains.Simulator;

public static class SimulatorGrainMapper
{
    /// <summary>
    /// The creator is written as both CreatedBy and ModifiedBy. A command that is not a
    /// CreateSimulatorCommandModel leaves Enabled, Simulator and Sample untouched.
    /// </summary>
    public static void ApplyTo(this CreateTechnoInstanceCommandModel commandModel, SimulatorState state, string name, DateTime createdAt)
    {
        state.Name = name;
        state.DisplayName = commandModel.DisplayName;
        state.Description = commandModel.Description;
        state.ParentTemplate = commandModel.ParentTemplate;
        state.Attributes = commandModel.Attributes;
        state.Variables = commandModel.Variables;
        state.Handlers = commandModel.Handlers;
        state.TemplatedVariables = commandModel.TemplatedVariables;
        state.TemplatedHandlers = commandModel.TemplatedHandlers;
        state.CreatedUtc = createdAt;
        state.UpdatedUtc = createdAt;
        state.CreatedBy = commandModel.CreatedBy;
        state.ModifiedBy = commandModel.CreatedBy;

        if (commandModel is CreateSimulatorCommandModel createSimulatorCommandModel)
        {
            state.Simulator = createSimulatorCommandModel.Simulator;
            state.Enabled = createSimulatorCommandModel.Enabled;
            state.Sample = createSimulatorCommandModel.Sample;
        }
    }

    /// <summary>
    /// DisplayName and Description are always replaced, even with null. Variables, Handlers and
    /// Attributes fall back to the current value when the command has null. ParentTemplate and the
    /// templated lists are never changed here.
    /// </summary>
    public static SimulatorState ApplyTo(this UpdateTechnoCommandModel commandModel, SimulatorState state, DateTime updatedAt)
    {
        state.DisplayName = commandModel.DisplayName;
        state.Description = commandModel.Description;
        state.Variables = commandModel.Variables ?? state.Variables;
        state.Handlers = commandModel.Handlers ?? state.Handlers;
        state.Attributes = commandModel.Attributes ?? state.Attributes;
        state.UpdatedUtc = updatedAt;
        state.ModifiedBy = commandModel.UpdatedBy;

        if (commandModel is UpdateSimulatorCommandModel updateSimulatorCommandModel)
        {
            // The simulator fields use the same fallback. A null Enabled with a stored true stays
            // true, while an explicit false turns generation off.
            state.Enabled = updateSimulatorCommandModel.Enabled ?? state.Enabled;
            state.Simulator = updateSimulatorCommandModel.Simulator ?? state.Simulator;
            state.Sample = updateSimulatorCommandModel.Sample ?? state.Sample;
        }

        // Returns the same state instance for chaining.
        return state;
    }

    /// <summary>
    /// Carries the creation time and the creator; the updated event differs only in using
    /// UpdatedUtc and ModifiedBy.
    /// </summary>
    public static SimulatorCreatedEvent MapToCreatedEvent(this SimulatorState state)
    {
        return new(
            state.Name,
            typeof(SimulatorGrain).FullName!,
            state.DisplayName,
            state.Description,
            state.CreatedUtc,
            state.ParentTemplate,
            state.CreatedBy,
            state.Attributes,
            state.TemplatedVariables,
            state.Variables,
            state.EmbeddedVariables,
            state.TemplatedHandlers,
            state.Handlers);
    }

    public static SimulatorUpdatedEvent MapToUpdatedEvent(this SimulatorState state)
    {
        return new(
            state.Name,
            typeof(SimulatorGrain).FullName!,
            state.DisplayName,
            state.Description,
            state.UpdatedUtc,
            state.ParentTemplate,
            state.ModifiedBy,
            state.Attributes,
            state.TemplatedVariables,
            state.Variables,
            state.EmbeddedVariables,
            state.TemplatedHandlers,
            state.Handlers);
    }

    /// <summary>
    /// The projection puts the simulator fields ahead of the base fields and, unlike the events,
    /// includes both timestamps and both user fields.
    /// </summary>
    public static SimulatorProjection MapToProjection(this SimulatorState state)
    {
        return new(
            state.Enabled,
            state.Simulator,
            state.Sample,
            state.Name,
            state.DisplayName,
            state.Description,
            state.CreatedUtc,
            state.UpdatedUtc,
            state.ParentTemplate,
            state.CreatedBy,
            state.ModifiedBy,
            state.Attributes,
            state.EmbeddedVariables,
            state.TemplatedVariables,
            state.Variables,
            state.TemplatedHandlers,
            state.Handlers);
    }

    /// <summary>
    /// Takes the base TechnoState because only Name is read.
    /// </summary>
    public static SimulatorDeletedEvent MapToDeletedEvent(this Shared.TechnoState state)
    {
        return new(
            state.Name,
            typeof(SimulatorGrain).FullName!);
    }
}
