using FluentValidation;

namespace Telvalor.Techno.Shared;

public static class ValidatorExtensions
{
    /// <summary>
    /// The key under which a validator finds the stored state of the grain being changed.
    /// </summary>
    public const string StateKey = "State";

    public static async Task ThrowIfValidationFailsAsync<T>(this IValidator<T> validator, T model)
    {
        var result = await validator.ValidateAsync(model);
        if (!result.IsValid)
            throw new ValidationException(result.Errors);
    }

    public static async Task ThrowIfValidationFailsAsync<T>(this IValidator<T> validator, T model, TechnoState state)
    {
        var context = new ValidationContext<T>(model);
        context.RootContextData[StateKey] = state;
        var result = await validator.ValidateAsync(context);
        if (!result.IsValid)
            throw new ValidationException(result.Errors);
    }
}
