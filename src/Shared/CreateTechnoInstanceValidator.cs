/*
 * Applies the shared create rules, which check each handler's kind, variable and parameters, to
 * instance creation commands.
 */
using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Shared;

public class CreateTechnoInstanceValidator : CreateTechnoValidator<CreateTechnoInstanceCommandModel>
{
    public CreateTechnoInstanceValidator(IGrainFactory factory, IEnumerable<IVariableHandler> availableHandlers)
        : base(factory, availableHandlers)
    {
    }
}
