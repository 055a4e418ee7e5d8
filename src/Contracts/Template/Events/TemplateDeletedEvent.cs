/*
 * Event recorded when a template is deleted, naming only the grain.
 */
using Telvalor.Techno.Contracts.Events;

namespace Telvalor.Techno.Contracts.Template.Events;

[GenerateSerializer]
public record TemplateDeletedEvent(string GrainName, string GrainType) : ITechnoEvent;
