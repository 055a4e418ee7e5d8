/*
 * Validates handler definitions against the registered handlers and the declared variable names,
 * adding failures to the FluentValidation context rather than throwing.
 */
using FluentValidation;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Shared;

/// <summary>
/// A handler must be of a known kind, name a declared variable and pass its handler's validation.
/// </summary>
internal static class HandlerDefinitionRules
{
    public static void Check<T>(IEnumerable<HandlerDefinition> handlers, IEnumerable<VariableDefinition> declaredVariables,
        IReadOnlyCollection<IVariableHandler> availableHandlers, ValidationContext<T> context)
    {
        // Collected once into a set so each handler's variable check is a lookup; duplicate
        // variable names collapse.
        var variableNames = declaredVariables.Select(x => x.Name).ToHashSet();
        foreach (var definition in handlers)
        {
            // The first registered handler of the kind is used; with none, the other checks are
            // skipped because they need the handler.
            var handler = availableHandlers.FirstOrDefault(x => x.HandlerKind == definition.HandlerKind);
            if (handler is null)
            {
                context.AddFailure("Handlers", $"Handler kind {definition.HandlerKind} is not registered");
                continue;
            }

            if (!variableNames.Contains(definition.VariableName))
                context.AddFailure("Handlers", $"Handler {definition.HandlerKind} names undeclared variable {definition.VariableName}");

            if (!IsValid(handler, definition))
                context.AddFailure("Handlers", $"Handler {definition.HandlerKind} of variable {definition.VariableName} has invalid parameters");
        }
    }

    private static bool IsValid(IVariableHandler handler, HandlerDefinition definition)
    {
        try
        {
            // Parameter conversion errors during filling count as invalid instead of failing
            // validation with an exception; other exceptions still propagate.
            return handler.Validate(definition);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}
