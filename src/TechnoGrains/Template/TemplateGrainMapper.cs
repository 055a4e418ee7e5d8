/*
 * Maps a template creation command onto TemplateState, and maps that state to its projection and
 * lifecycle events, each event naming TemplateGrain's full type name. The created event carries
 * Kind, while the updated event omits it. Neither event carries the parent template or the
 * templated and embedded lists; only the projection exposes them.
 */
using Telvalor.Techno.Contracts.Template;
using Telvalor.Techno.Contracts.Template.Events;
using Telvalor.Techno.Contracts.Template.Projections;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.TechnoGrains.Template;

public static class TemplateGrainMapper
{
    /// <summary>
    /// The creator fills both CreatedBy and ModifiedBy, and both timestamps start at createdAt.
    /// </summary>
    public static void ApplyTo(this CreateTemplateTechnoCommandModel commandModel, TemplateState state, string name, DateTime createdAt)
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
        state.Kind = commandModel.Kind;
        state.ModifiedBy = commandModel.CreatedBy;
        state.CreatedBy = commandModel.CreatedBy;
    }

    public static TemplateProjection MapToTemplateProjection(this TemplateState state)
    {
        return new(state.Kind, state.Name, state.DisplayName, state.Description, state.CreatedUtc, state.UpdatedUtc,
            state.ParentTemplate, state.CreatedBy, state.ModifiedBy, state.Attributes, state.EmbeddedVariables,
            state.TemplatedVariables, state.Variables, state.TemplatedHandlers, state.Handlers);
    }

    public static TemplateCreatedEvent MapToCreatedEvent(this TemplateState state)
    {
        return new(state.Name, typeof(TemplateGrain).FullName!, state.DisplayName, state.Description, state.CreatedUtc,
            state.Kind, state.CreatedBy, state.Attributes, state.Variables, state.Handlers);

    }

    public static TemplateUpdatedEvent MapToUpdatedEvent(this TemplateState state)
    {
        return new(state.Name, typeof(TemplateGrain).FullName!, state.DisplayName, state.Description, state.UpdatedUtc,
            state.ModifiedBy, state.Attributes, state.Variables, state.Handlers);
    }

    /// <summary>
    /// Only Name is read, so any TechnoState works.
    /// </summary>
    public static TemplateDeletedEvent MapToDeletedEvent(this TechnoState state)
    {
        return new(state.Name, typeof(TemplateGrain).FullName!);
    }
}
