/*
 * Runs a user-written script on each incoming variable value and replaces the value with the
 * script's result. InitializeAsync turns the definition into C# source with
 * ScriptHandlerSourceCodeBuilder and compiles it through IScriptHandlerCompiler into an executor
 * kept in a field. ProcessVariableValue then picks the numeric or string overload from the
 * definition's Kind. If the executor is missing, the script returns null or throws, or the value
 * kind does not match, it yields StopProcessingResult instead. ValidateInternal compiles the
 * script once without object or variable names, only to check that it builds.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;

namespace Telvalor.Techno.Handler.ScriptHandler;

public class ScriptHandler : AbstractHandler<ScriptHandlerDefinition, ScriptHandlerState>
{
    public const string Kind = "script";
    public static readonly HandlerParam[] Params =
    {
        StringParam("kind", "Numeric"),
        StringParam("function", "return value;"),
    };

    private readonly IScriptHandlerCompiler _scriptCompiler;
    private readonly ILogger<ScriptHandler> _logger;

    /// <summary>
    /// Null until InitializeAsync compiles successfully, and stays null after a failed compile,
    /// which ProcessVariableValue checks first.
    /// </summary>
    private IScriptHandlerExecutor? _scriptExecutor;

    /// <summary>
    /// A new result is built on every use, serializing the current _state to JSON at that moment.
    /// </summary>
    private StateResult StopProcessingResult
        => new(HandlerKind, VariableName, JsonSerializer.Serialize(_state), false);

    public ScriptHandler(IScriptHandlerCompiler scriptCompiler, ILogger<ScriptHandler> logger)
    {
        _scriptCompiler = scriptCompiler;
        _logger = logger;
    }

    public override string HandlerKind => Kind;
    public override HandlerParam[] HandlerParams => Params;
    public override int HandlerPriority => 5;

    public override async IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(
        ProcessingVariableValue value)
    {
        if (_scriptExecutor is null)
        {
            _logger.LogError(
                "Script executor is not initialized: {ObjectName}.{VariableName}",
                TechnoObjectName, VariableName);
            yield return StopProcessingResult;
            yield break;
        }

        // Separates a script that ran but returned null or threw (true) from a value whose kind
        // matched no case (false). Both end in StopProcessingResult, but only the second logs a
        // kind mismatch.
        var skipCodeExecution = false;
        try
        {
            switch (_definition.Kind)
            {
                // The when guard means a "Numeric" script given a value that TryGetNumericValue
                // rejects matches no case and falls through to the mismatch log.
                case "Numeric" when value.ActualValue.TryGetNumericValue(out var numericValue):
                    if (await _scriptExecutor.ExecuteAsync(numericValue) is { } numericResult)
                    {
                        // On success the value is changed in place and the sequence ends without
                        // yielding any result.
                        value.ActualValue = new Variant(numericResult);
                        yield break;
                    }

                    skipCodeExecution = true;
                    break;
                case "String" when value.ActualValue.TryGetStringValue(out var str):
                    if (await _scriptExecutor.ExecuteAsync(str) is { } strResult)
                    {
                        value.ActualValue = new Variant(strResult);
                        yield break;
                    }

                    skipCodeExecution = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Script execution error");
            skipCodeExecution = true;
        }

        if (skipCodeExecution)
        {
            yield return StopProcessingResult;
            yield break;
        }

        _logger.LogError(
            "Value kind mismatch for variable {ObjectName}.{VariableName}. " +
            "Script kind {ScriptKind}. Value kind {ValueKind}",
            TechnoObjectName,
            VariableName,
            _definition.Kind,
            value.ActualValue.Kind.ToString());
        yield return StopProcessingResult;
    }

    /// <summary>
    /// Kind is checked first because ScriptHandlerSourceCodeBuilder.Build throws for any other
    /// kind.
    /// </summary>
    protected override bool ValidateInternal(ScriptHandlerDefinition definition)
    {
        if (definition.Kind != "Numeric" &&
            definition.Kind != "String")
        {
            return false;
        }

        var sourceCode = ScriptHandlerSourceCodeBuilder.Build(definition);
        return _scriptCompiler.TryCompile(
            sourceCode,
            out _,
            out _);
    }

    public override async Task InitializeAsync(HandlerInitializeData data)
    {
        // Base initialization is awaited before _definition and the object and variable names are
        // read for the build.
        await base.InitializeAsync(data);
        var sourceCode = ScriptHandlerSourceCodeBuilder.Build(
            _definition,
            TechnoObjectName,
            VariableName);

        if (!_scriptCompiler.TryCompile(
                sourceCode,
                out _scriptExecutor,
                out var errors))
        {
            // A failed compile is only logged; the compiler sets the executor to null on failure,
            // so later values hit the null guard.
            _logger.LogError("Unable to compile script: {Errors}", errors);
        }
    }
}
