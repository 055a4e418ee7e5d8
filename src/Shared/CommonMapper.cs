/*
 * Copies an update command onto a stored object state, stamping the update time and editor, and
 * turns a state into its projection by passing its fields positionally.
 */
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Shared;

public static class CommonMapper
{
    /// <summary>
    /// Display name and description are always replaced; a null collection keeps the stored one.
    /// </summary>
    public static void ApplyTo(this UpdateTechnoCommandModel commandModel, TechnoState state, DateTime updatedAt)
    {
        state.DisplayName = commandModel.DisplayName;
        state.Description = commandModel.Description;
        // With ?? a null list or dictionary leaves the stored one, while an empty one clears it.
        state.Variables = commandModel.Variables ?? state.Variables;
        state.Handlers = commandModel.Handlers ?? state.Handlers;
        state.Attributes = commandModel.Attributes ?? state.Attributes;
        state.UpdatedUtc = updatedAt;
        state.ModifiedBy = commandModel.UpdatedBy;
    }

    /// <summary>
    /// Arguments are positional, so their order must match the projection's constructor parameters.
    /// </summary>
    public static TechnoProjection MapToProjection(this TechnoState state)
        => new(state.Name, state.DisplayName, state.Description, state.CreatedUtc, state.UpdatedUtc, state.ParentTemplate,
            state.CreatedBy, state.ModifiedBy, state.Attributes, state.EmbeddedVariables, state.TemplatedVariables,
            state.Variables, state.TemplatedHandlers, state.Handlers);
}
