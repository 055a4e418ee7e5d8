/*
 * Keeps an object's own variables and handlers apart from the templated ones; the update validator
 * accepts handlers that name variables from either list.
 */
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Shared;

/// <summary>
/// The stored definition of an object or template. Templated parts come from the parent template.
/// </summary>
[GenerateSerializer]
public class TechnoState : AbstractGrainState
{
    [Id(0)] public string? ParentTemplate { get; set; }
    [Id(1)] public Dictionary<string, string> Attributes { get; set; } = new();
    /// <summary>
    /// Update commands with a null list keep this one, as ApplyTo does.
    /// </summary>
    [Id(2)] public List<VariableDefinition> Variables { get; set; } = new();
    [Id(3)] public List<HandlerDefinition> Handlers { get; set; } = new();
    [Id(4)] public List<VariableDefinition> TemplatedVariables { get; set; } = new();
    [Id(5)] public List<HandlerDefinition> TemplatedHandlers { get; set; } = new();
    /// <summary>
    /// Virtual so a derived state can supply its own embedded variables.
    /// </summary>
    [Id(6)] public virtual List<EmbeddedVariableDefinition> EmbeddedVariables { get; set; } = new();
    [Id(7)] public string CreatedBy { get; set; } = string.Empty;
    [Id(8)] public string ModifiedBy { get; set; } = string.Empty;
}
