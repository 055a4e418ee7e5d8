/*
 * Extension methods that copy a create command into stored state and build created, updated and
 * deleted events from that state. Each event names the grain type by BasicGrain's full type name.
 */
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Basic.Events;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.TechnoGrains.Basic;

public static class BasicGrainMapper
{
    /// <summary>
    /// The name comes from the caller, not from the command; BasicGrain passes its grain key.
    /// </summary>
    public static void ApplyTo(
        this CreateTechnoInstanceCommandModel commandModel,
        TechnoState state,
        string name,
        DateTime createdAt)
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
        // A new record starts with equal created and updated times and with its creator as the
        // last modifier.
        state.CreatedUtc = createdAt;
        state.UpdatedUtc = createdAt;
        state.CreatedBy = commandModel.CreatedBy;
        state.ModifiedBy = commandModel.CreatedBy;
    }

    /// <summary>
    /// Uses CreatedUtc and CreatedBy, while the updated event below uses UpdatedUtc and ModifiedBy.
    /// </summary>
    public static BasicCreatedEvent MapToCreatedEvent(this TechnoState state)
        => new(
            state.Name,
            typeof(BasicGrain).FullName!,
            state.DisplayName,
            state.Description,
            state.CreatedUtc,
            state.ParentTemplate,
            state.Attributes,
            state.CreatedBy,
            state.TemplatedVariables,
            state.Variables,
            state.EmbeddedVariables,
            state.TemplatedHandlers,
            state.Handlers);

    public static BasicUpdatedEvent MapToUpdatedEvent(this TechnoState state)
        => new(
            state.Name,
            typeof(BasicGrain).FullName!,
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

    /// <summary>
    /// Needs only the name and type, which is why BasicGrain can build it right before clearing
    /// state.
    /// </summary>
    public static BasicDeletedEvent MapToDeletedEvent(this TechnoState state)
        => new(
            state.Name,
            typeof(BasicGrain).FullName!);
}
