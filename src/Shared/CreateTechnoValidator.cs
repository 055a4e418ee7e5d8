using FluentValidation;
using Telvalor.Techno.Contracts.CommandModels;

namespace Telvalor.Techno.Shared;

/// <summary>
/// The create rules of objects and templates: every handler is of a known kind, valid, and on a
/// declared or templated variable.
/// </summary>
public abstract class CreateTechnoValidator<T> : AbstractValidator<T> where T : CreateTechnoInstanceCommandModel
{
    protected CreateTechnoValidator(IGrainFactory factory, IEnumerable<IVariableHandler> availableHandlers)
    {
        var handlers = availableHandlers.ToList();
        RuleFor(c => c).Custom((command, context) => HandlerDefinitionRules.Check(
            command.Handlers, command.Variables.Concat(command.TemplatedVariables), handlers, context));
    }
}
