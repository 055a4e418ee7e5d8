/*
 * Template record: the shared techno fields plus its Kind, which stays empty until set.
 */
using Orleans;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.TechnoGrains.Template;
[GenerateSerializer(GenerateFieldIds = GenerateFieldIds.PublicProperties)]
public class TemplateState : TechnoState
{
    public string Kind { get; set; } = string.Empty;
}
