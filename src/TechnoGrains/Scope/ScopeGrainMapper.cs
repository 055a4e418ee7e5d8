/*
 * Fills a ScopeState from a create command and builds the scope's created, updated and deleted
 * events from a state. ScopeGrain calls ApplyTo before its first write and each Map method after a
 * write, so events carry the stored values. Every event is tagged with ScopeGrain's full type
 * name.
 */
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.TechnoGrains.Scope;

using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Scope.Events;

public static class ScopeGrainMapper
{
    /// <summary>
    /// Name comes from the caller, in ScopeGrain the grain key; both timestamps get one instant,
    /// the creator is also recorded as last modifier, and ScopeMembers is left as it is.
    /// </summary>
    public static void ApplyTo(this CreateTechnoInstanceCommandModel commandModel, ScopeState state, string name, DateTime createdAt)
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
    }

    /// <summary>
    /// Takes TechnoState, so EmbeddedVariables resolves to the override; for a ScopeState that is
    /// the two alarm counters.
    /// </summary>
    public static ScopeCreatedEvent MapToCreatedEvent(this TechnoState state)
        => new ScopeCreatedEvent(
            state.Name,
            typeof(ScopeGrain).FullName!,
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

    /// <summary>
    /// Differs from the created event only in carrying UpdatedUtc and ModifiedBy.
    /// </summary>
    public static ScopeUpdatedEvent MapToUpdatedEvent(this TechnoState state)
        => new ScopeUpdatedEvent(
            state.Name,
            typeof(ScopeGrain).FullName!,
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

    public static ScopeDeletedEvent MapToDeletedEvent(this TechnoState state)
        => new ScopeDeletedEvent(state.Name, typeof(ScopeGrain).FullName!);
}
