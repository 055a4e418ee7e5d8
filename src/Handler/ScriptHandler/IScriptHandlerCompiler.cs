/*
 * Compiles handler source into an executor that transforms string or double values; TryCompile
 * passes any errors out as text.
 */
namespace Telvalor.Techno.Handler.ScriptHandler
{
    public interface IScriptHandlerCompiler
    {
        bool TryCompile(string sourceCode, out IScriptHandlerExecutor? executor, out string? errors);
    }
    
    public interface IScriptHandlerExecutor
    {
        Task<string?> ExecuteAsync(string value);
        Task<double?> ExecuteAsync(double value);
    }
}
