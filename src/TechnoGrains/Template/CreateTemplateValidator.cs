/*
 * Adds one async rule to the inherited create checks: Kind must resolve to a grain interface.
 */
using FluentValidation;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Template;
using Telvalor.Techno.Shared;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Template;

public class CreateTemplateValidator : CreateTechnoValidator<CreateTemplateTechnoCommandModel> {
    public CreateTemplateValidator(IGrainFactory factory, IEnumerable<IVariableHandler> availableHandlers) : base(
        factory, availableHandlers) {
        RuleFor(c => c.Kind)
            .MustAsync(async (command, kind, cancel) => {
                // Guid.Empty sends every check to the same resolver grain; a null interface means
                // the kind is unregistered.
                var resolver = factory.GetGrain<ITechnoGrainKindResolverGrain>(Guid.Empty);
                return await resolver.GetGrainInterfaceForKind(kind) != null;
            })
            .WithName("Kind")
            .WithMessage(model => $"Techno kind {model.Kind} is not registered");
    }
}
