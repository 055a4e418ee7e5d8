/*
 * Holds a script's value kind, defaulting to Numeric, and its body text.
 */
namespace Telvalor.Techno.Handler.ScriptHandler;

public class ScriptHandlerDefinition
{
    public string Kind { get; set; } = "Numeric";
    public string Function { get; set; } = "";
}
