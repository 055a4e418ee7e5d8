namespace Telvalor.Techno.Contracts.Handler;

/// <summary>
/// A handler of kind HandlerKind on VariableName, with its parameter values by parameter name.
/// </summary>
[GenerateSerializer]
public record HandlerDefinition(string HandlerKind, string VariableName, Dictionary<string, string> HandlerParamValues);
