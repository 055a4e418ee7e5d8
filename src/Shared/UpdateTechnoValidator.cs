using FluentValidation;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Shared;

/// <summary>
/// The create rules applied to the object as the update leaves it: what the update omits is taken
/// from the stored state.
/// </summary>
public class UpdateTechnoValidator : AbstractValidator<UpdateTechnoCommandModel>
{
    public UpdateTechnoValidator(IEnumerable<IVariableHandler> availableHandlers)
    {
        var handlers = availableHandlers.ToList();
        RuleFor(c => c).Custom((command, context) =>
        {
            var state = context.RootContextData.TryGetValue(ValidatorExtensions.StateKey, out var stored) ? stored as TechnoState : null;
            var variables = (command.Variables ?? state?.Variables ?? new List<VariableDefinition>())
                .Concat(state?.TemplatedVariables ?? new List<VariableDefinition>());
            HandlerDefinitionRules.Check(command.Handlers ?? state?.Handlers ?? new(), variables, handlers, context);
        });
    }
}
