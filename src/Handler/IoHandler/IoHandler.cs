/*
 * Checks the quality of each incoming variable value when quality checking is enabled. It compares
 * the quality with a configured band using a configured operator and emits a stop-processing state
 * result when the comparison fails. ValidateInternal accepts a definition only if checking is off
 * or the operator is one of six supported comparison strings, which keeps IsEnoughQualityToProcess
 * from reaching its throwing default arm.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;

namespace Telvalor.Techno.Handler.IoHandler;

public sealed class IoState
{
}

public sealed class IoHandler : AbstractHandler<IoDefinition, IoState>
{
    public const string Kind = "io";

    private StateResult StopProcessingResult =>
        new (HandlerKind, VariableName, JsonSerializer.Serialize(_state));

    public override string HandlerKind => Kind;
    public override HandlerParam[] HandlerParams => Params;
    public override int HandlerPriority => 1;

    public IoHandler()
    {
        VariableName = null;
    }

    protected override bool ValidateInternal(IoDefinition definition)
    {
        // A definition with checking on and an operator such as "=>" fails here, because only
        // exact matches of the six strings pass.
        return !definition.EnableQualityCheck || definition.EnableQualityCheck && IsComparer(definition.ComparisonVariant);
    }

    public override async IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(
        ProcessingVariableValue value)
    {
        // For example, with band 192 and ">=", quality 200 yields nothing, while quality 100
        // yields the stop result.
        if (_definition.EnableQualityCheck && !IsEnoughQualityToProcess(value.Quality))
        {
            yield return StopProcessingResult;
        }

        // Awaiting a completed task lets this async iterator run without any real asynchronous
        // work.
        await Task.CompletedTask;
    }

    private bool IsEnoughQualityToProcess(long currentQuality) => _definition.ComparisonVariant switch
    {
        "<"  => currentQuality < _definition.SignalQualityBand,
        ">"  => currentQuality > _definition.SignalQualityBand,
        "==" => currentQuality == _definition.SignalQualityBand,
        "!=" => currentQuality != _definition.SignalQualityBand,
        "<=" => currentQuality <= _definition.SignalQualityBand,
        ">=" => currentQuality >= _definition.SignalQualityBand,
        _    => throw new NotImplementedException()
    };

    private static bool IsComparer(string comparer) =>
        new []
        {
            "==",
            "!=",
            ">",
            "<",
            ">=",
            "<="
        }.Contains(comparer);

    /// <summary>
    /// With these defaults, quality checking is off, and if it is enabled without other settings,
    /// only quality exactly 0 passes.
    /// </summary>
    public static HandlerParam[] Params =
    {
        BoolParam("enablereadfrom", "true"),
        VariableReferenceParam("readfrom", ""),
        BoolParam("enablequalitycheck", "false"),
        IntegerParam("signalqualityband", "0"),
        StringParam("comparisonvariant", "==")
    };
}
