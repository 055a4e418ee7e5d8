using Telvalor.Techno.Contracts.Events;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Contracts.Template.Events;

/// <summary>
/// Also sent on the template's own stream, where its instances take the new variables and handlers.
/// </summary>
[GenerateSerializer]
public record TemplateUpdatedEvent(
    string GrainName,
    string GrainType,
    string DisplayName,
    string Description,
    DateTime UpdatedUtc,
    string ModifiedBy,
    Dictionary<string, string> Attributes,
    List<VariableDefinition> Variables,
    List<HandlerDefinition> Handlers) : ITechnoEvent;
