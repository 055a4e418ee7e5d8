/*
 * Common shape of update events of every instance kind, with the same definition members as the
 * creation event.
 */
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.Events.InstanceEvents;

public interface ITechnoInstanceUpdatedEvent : ITechnoEvent
{
    /// <summary>
    /// Carried on updates too, though UpdateTechnoCommandModel has no field for it.
    /// </summary>
    string? ParentTemplate { get; }
    Dictionary<string, string> Attributes { get; }
    List<VariableDefinition> TemplatedVariables { get; }
    List<VariableDefinition> Variables { get; }
    List<EmbeddedVariableDefinition> EmbeddedVariables { get; }
    List<HandlerDefinition> TemplatedHandlers { get; }
    List<HandlerDefinition> Handlers { get; }
}
