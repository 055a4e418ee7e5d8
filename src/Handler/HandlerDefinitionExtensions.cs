/*
 * Returns the first handler whose kind is "io" and whose variable name equals the given name, or
 * null when none matches.
 */
using Telvalor.Techno.Contracts.Handler;

namespace Telvalor.Techno.Handler;

public static class HandlerDefinitionExtensions {
    public static HandlerDefinition? GetInputOutput(
        this IEnumerable<HandlerDefinition> handlers,
        string variableName)
        => handlers.FirstOrDefault(x => x.HandlerKind == "io" && x.VariableName == variableName);
}
