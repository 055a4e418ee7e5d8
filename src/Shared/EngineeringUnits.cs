namespace Telvalor.Techno.Shared;

/// <summary>
/// Conversion of raw values to engineering units.
/// </summary>
public static class EngineeringUnits
{
    /// <summary>
    /// "linear": minEu + fraction * span; "sqrt": minEu + sqrt(fraction) * span, where fraction is
    /// the position of the value in the raw range. Raw 25 of 0..100 to 0..10 gives 2.5 and 5.
    /// </summary>
    public static double Scale(double value, string mode, double minRaw, double maxRaw, double minEu, double maxEu)
    {
        var fraction = (value - minRaw) / (maxRaw - minRaw);
        if (mode == "sqrt")
            fraction = Math.Sqrt(Math.Max(fraction, 0d));

        return minEu + fraction * (maxEu - minEu);
    }

    /// <summary>
    /// Keeps the value within the EU range widened by the extended limits.
    /// </summary>
    public static double Clamp(double value, double minEu, double maxEu, double minEuExt, double maxEuExt)
        => Math.Clamp(value, Math.Min(minEu, minEuExt), Math.Max(maxEu, maxEuExt));
}
