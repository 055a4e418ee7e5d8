/*
 * Fills a handler's typed definition from string parameter values by reflection: for each declared
 * parameter it picks the given or default text, walks its dotted name through properties, creating
 * missing nested objects, and converts the text to the last property's type.
 */
using System.Globalization;
using System.Reflection;
using Telvalor.Techno.Contracts.Handler;

namespace Telvalor.Techno.Shared;

public static class HandlerHelpers
{
    /// <summary>
    /// Sets each parameter on the definition from its value, or its default when no value is
    /// given. Names match properties ignoring case, and dots go into nested objects: "hi.value"
    /// sets Hi.Value.
    /// </summary>
    public static void FillDefinition(IEnumerable<HandlerParam> handlerParams, IDictionary<string, string>? values, object definition)
    {
        // Copied into a case-insensitive dictionary so given names match parameter names
        // regardless of case; null values mean all defaults.
        var given = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var param in handlerParams)
        {
            var text = given.TryGetValue(param.Name, out var value) ? value : param.DefaultValue;
            var target = definition;
            var path = param.Name.Split('.');
            for (var i = 0; i < path.Length; i++)
            {
                var property = target.GetType().GetProperty(path[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                               ?? throw new ArgumentException($"Parameter {param.Name} has no property in {definition.GetType().Name}");
                if (i < path.Length - 1)
                {
                    // A null intermediate property is replaced by a new instance so later segments
                    // have an object to set.
                    target = property.GetValue(target) ?? CreateNested(property, target);
                    continue;
                }

                property.SetValue(target, Convert(text, property.PropertyType));
            }
        }
    }

    private static object CreateNested(PropertyInfo property, object owner)
    {
        var nested = Activator.CreateInstance(property.PropertyType)!;
        property.SetValue(owner, nested);
        return nested;
    }

    private static object? Convert(string text, Type type)
    {
        // Nullable properties convert to their underlying type: text "5" for an int? property
        // yields 5.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string))
            return text;
        if (target == typeof(TimeSpan))
            return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        if (target.IsEnum)
            return Enum.Parse(target, text, true);

        return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
    }
}
