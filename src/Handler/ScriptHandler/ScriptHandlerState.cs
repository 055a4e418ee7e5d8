/*
 * Has no members, so serializing it as handler state gives an empty JSON object.
 */
namespace Telvalor.Techno.Handler.ScriptHandler;

public sealed class ScriptHandlerState
{
}
