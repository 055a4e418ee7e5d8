/*
 * Event recorded when a template is created; unlike instance events it has Kind, no ParentTemplate
 * and only one list each of variables and handlers.
 */
using Telvalor.Techno.Contracts.Events;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.Template.Events;

[GenerateSerializer]
public record TemplateCreatedEvent(
    string GrainName,
    string GrainType,
    string DisplayName,
    string Description,
    DateTime CreatedUtc,
    string Kind,
    string CreatedBy,
    Dictionary<string, string> Attributes,
    List<VariableDefinition> Variables,
    List<HandlerDefinition> Handlers) : ITechnoEvent;
