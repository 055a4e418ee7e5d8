/*
 * Converts each numeric variable value to engineering units, optionally rounds it, and holds the
 * output steady until it moves past a deadband. ProcessVariableValue drives the flow: ScaleToEu
 * scales through EngineeringUnits and optionally clamps, then the result is compared with
 * LastValue in the handler state. ValidateInternal rejects definitions whose ranges, digits or
 * mode would not fit this path.
 */
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Shared.Handler;

namespace Telvalor.Techno.Handler.ScalingHandler;

public sealed class ScalingHandler : AbstractHandler<ScalingHandlerDefinition, ScalingHandlerState>
{
    public override string HandlerKind => Kind;
    public override HandlerParam[] HandlerParams => Params;
    public override int HandlerPriority => 10;

    public const string Kind = "scaling";
    public const int MaxDecimals = 15;

    public static HandlerParam[] Params = new[]
    {
        BoolParam("enablescaling", "true"),
        DoubleParam("valuedeadband", "0"),

        DoubleParam("max.raw", "0"),
        DoubleParam("max.eu", "0"),
        DoubleParam("max.euext", "0"),

        DoubleParam("min.raw", "0"),
        DoubleParam("min.eu", "0"),
        DoubleParam("min.euext", "0"),

        StringParam("conversionmode", "linear"),
            
        BoolParam("enablerounding", "false"),
        IntegerParam("decimaldigits", "0"),
            
        BoolParam("clamptoeu", "false")
    };

    /// <summary>
    /// Non-numeric values pass through untouched. For example, with deadband 0.5 and last value
    /// 10.0, an input of 10.3 is output as 10.0 with no yield, while 10.5 is stored, yielded and
    /// output.
    /// </summary>
    public override async IAsyncEnumerable<IVariableHandlerResult?> ProcessVariableValue(ProcessingVariableValue value)
    {
        if (value.ActualValue.TryGetNumericValue(out var dvalue))
        {
            dvalue = ScaleToEu(dvalue);

            if (_definition.EnableRounding)
                dvalue = double.Round(dvalue, (int)_definition.DecimalDigits);
            
            if (_state.LastValue == null)
            {
                _state.LastValue = dvalue;
                yield return StateChangedResult;
            }
            else if (Math.Abs(dvalue - (double)_state.LastValue)  >= _definition.ValueDeadband)
            {
                _state.LastValue = dvalue;
                yield return StateChangedResult;
            }
            else
            {
                // Inside the deadband, the last accepted value replaces the new one.
                dvalue = (double)_state.LastValue;
            }
            
            await Task.CompletedTask;
            
            // This line runs only if the caller keeps enumerating past a yield.
            value.ActualValue = new Variant(dvalue);
        }
    }

    protected override bool ValidateInternal(ScalingHandlerDefinition definition)
    {
        if (definition.EnableScaling)
        {
            // Equal range ends are rejected as well as reversed ones.
            if (definition.Max.Raw <= definition.Min.Raw || definition.Max.Eu <= definition.Min.Eu)
                return false;
        }

        if (definition.EnableRounding)
        {
            // Rounding runs whether or not scaling is enabled, so DecimalDigits is range-checked
            // whenever rounding is.
            if (definition.DecimalDigits is < 0 or > MaxDecimals)
                return false;
        }

        if (definition.ClampToEu)
        {
            // The extended limits must enclose the EU range; for example, with Min.Eu 0 and Max.Eu
            // 100, Min.EuExt -10 and Max.EuExt 110 pass, but Max.EuExt 90 fails.
            if (definition.Max.EuExt < definition.Max.Eu || definition.Min.EuExt > definition.Min.Eu)
                return false;
        }

        // Checked even when scaling is off; a null mode is rejected too.
        if (definition.ConversionMode is not "linear" and not "sqrt")
            return false;

        return true;
    }
    
    private double ScaleToEu(double inputValue)
    {
        // With scaling off, clamping is skipped as well, even if ClampToEu is set.
        if (!_definition.EnableScaling)
            return inputValue;

        inputValue = EngineeringUnits.Scale(inputValue,
            _definition.ConversionMode,
            _definition.Min.Raw, _definition.Max.Raw,
            _definition.Min.Eu, _definition.Max.Eu);

        if (_definition.ClampToEu)
            inputValue = EngineeringUnits.Clamp(inputValue, _definition.Min.Eu, _definition.Max.Eu, _definition.Min.EuExt, _definition.Max.EuExt);

        return inputValue;
    }
}
