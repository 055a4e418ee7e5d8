/*
 * Builds the C# source of the ScriptExecutor class by text substitution into a fixed template. The
 * definition's Function goes into the ExecuteAsync overload matching Kind, and the other overload
 * becomes a NotImplementedException throw. Object and variable names, when given, become private
 * ObjectName and VariableName properties holding escaped string literals. Without names those
 * placeholders become empty, and scripts that use the properties fail to compile. The template
 * also lets scripts read another object's variable through GetVariableValueAsync.
 */
using Microsoft.CodeAnalysis.CSharp;

namespace Telvalor.Techno.Handler.ScriptHandler;

public static class ScriptHandlerSourceCodeBuilder
{
    /// <summary>
    /// Function text is spliced after await Task.CompletedTask, so it runs inside an async method,
    /// may await, and must return from a parameter named value. The default "return value;" returns
    /// the input unchanged. GetVariableValueAsync returns null when the registry finds no grain
    /// with that name.
    /// </summary>
    private const string SourceCodeTemplate =
        """
        using System;
        using System.Threading.Tasks;
        using System.Collections;
        using System.Collections.Generic;
        using System.Linq;
        using Telvalor.Techno.Contracts;
        using Telvalor.Techno.Contracts.ProjectRegistry;
        using Telvalor.Techno.Handler.ScriptHandler;
        using Orleans;
        using Orleans.Runtime;

        namespace ScriptHandler;

        public class ScriptExecutor : IScriptHandlerExecutor
        {
            private readonly IProjectRegistryGrain _registry;

            public ScriptExecutor(IProjectRegistryGrain registry)
            {
                _registry = registry;
            }

            @OBJECT_NAME_PROPERTY

            @VARIABLE_NAME_PROPERTY

            public async Task<string?> ExecuteAsync(string value)
            {
                await Task.CompletedTask;
                @STRING_SOURCE_CODE
            }

            public async Task<double?> ExecuteAsync(double value)
            {
                await Task.CompletedTask;
                @NUMERIC_SOURCE_CODE
            }

            private async Task<Variant?> GetVariableValueAsync(string objectName, string variableName)
            {
                using var scope = RequestContext.AllowCallChainReentrancy();
                var grain = await _registry.GetGrainByNameOrDefault<ITechnoInstanceGrain>(objectName);
                if (grain is null)
                {
                    return null;
                }

                var state = await grain.GetVariableState(variableName);
                return state?.Value;
            }
        }
        """;

    private const string ObjectNamePropertyCodeTemplate =
        """private string ObjectName { get; } = @OBJECT_NAME;""";

    private const string VariableNamePropertyCodeTemplate =
        """private string VariableName { get; } = @VARIABLE_NAME;""";
    
    public static string Build(ScriptHandlerDefinition definition, string? objectName, string? variableName)
    {
        var objectNameProperty = "";
        // Whitespace-only names are treated as absent. FormatLiteral with quoting yields a quoted,
        // escaped literal; for example, a"b becomes "a\"b".
        if (!string.IsNullOrWhiteSpace(objectName))
        {
            objectNameProperty = ObjectNamePropertyCodeTemplate.Replace("@OBJECT_NAME", SymbolDisplay.FormatLiteral(objectName, true));
        }

        var variableNameProperty = "";
        if (!string.IsNullOrWhiteSpace(variableName))
        {
            variableNameProperty = VariableNamePropertyCodeTemplate.Replace("@VARIABLE_NAME", SymbolDisplay.FormatLiteral(variableName, true));
        }

        // Any kind other than the two listed throws, which is why ValidateInternal checks Kind
        // before calling this.
        return definition.Kind switch
        {
            "Numeric" => BuildNumericVariableScript(definition.Function, objectNameProperty, variableNameProperty),
            "String" => BuildStringVariableScript(definition.Function, objectNameProperty, variableNameProperty),
            _ => throw new ArgumentOutOfRangeException("Kind", definition.Kind, "Unknown definition kind"),
        };
    }

    /// <summary>
    /// Used for validation; the result lacks ObjectName and VariableName properties.
    /// </summary>
    public static string Build(ScriptHandlerDefinition definition)
        => Build(definition, null, null);
    
    private static string BuildNumericVariableScript(string function, string objectNameProperty, string variableNameProperty)
        => BuildScript(function, objectNameProperty, variableNameProperty, "@NUMERIC_SOURCE_CODE", "@STRING_SOURCE_CODE");
    
    private static string BuildStringVariableScript(string function, string objectNameProperty, string variableNameProperty)
        => BuildScript(function, objectNameProperty, variableNameProperty, "@STRING_SOURCE_CODE", "@NUMERIC_SOURCE_CODE");

    /// <summary>
    /// The function text is inserted verbatim without escaping. The placeholder of the unused
    /// overload always receives the throw, so each generated class compiles both ExecuteAsync
    /// methods.
    /// </summary>
    private static string BuildScript(
        string function,
        string objectNameProperty,
        string variableNameProperty,
        string functionPlaceholder,
        string notImplementedFunctionPlaceholder)
        => SourceCodeTemplate
            .Replace(functionPlaceholder, function)
            .Replace("@OBJECT_NAME_PROPERTY", objectNameProperty)
            .Replace("@VARIABLE_NAME_PROPERTY", variableNameProperty)
            .Replace(notImplementedFunctionPlaceholder, "throw new NotImplementedException();");
}
