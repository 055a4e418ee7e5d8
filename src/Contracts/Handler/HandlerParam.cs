namespace Telvalor.Techno.Contracts.Handler;

/// <summary>
/// A handler parameter: its (dotted) name, value kind and the default used when no value is given.
/// </summary>
[GenerateSerializer]
public record HandlerParam(string Name, string Kind, string DefaultValue);
