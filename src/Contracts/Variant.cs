/*
 * Holds one variable value as either a double or a string, with Kind telling which field is
 * meaningful; the unused field keeps its default. The public constructors fix the kind, and the
 * private one lets Json.NET restore all three fields as serialized.
 */
using System.Globalization;

namespace Telvalor.Techno.Contracts;

/// <summary>
/// A variable value: either a number or a text. Equality compares kind and value.
/// </summary>
[GenerateSerializer, Immutable]
public sealed record Variant
{
    public Variant(double numericValue)
    {
        Kind = VariantKind.Numeric;
        NumericValue = numericValue;
    }

    public Variant(string stringValue)
    {
        Kind = VariantKind.String;
        StringValue = stringValue;
    }

    [Newtonsoft.Json.JsonConstructor]
    private Variant(VariantKind kind, double numericValue, string? stringValue)
    {
        Kind = kind;
        NumericValue = numericValue;
        StringValue = stringValue;
    }

    [Id(0)] public VariantKind Kind { get; }
    [Id(1)] public double NumericValue { get; }
    [Id(2)] public string? StringValue { get; }

    public bool TryGetNumericValue(out double value)
    {
        // The out value is filled even when the kind is String, where it is 0, so callers must
        // check the returned bool.
        value = NumericValue;
        return Kind == VariantKind.Numeric;
    }

    public bool TryGetStringValue(out string value)
    {
        value = StringValue ?? string.Empty;
        return Kind == VariantKind.String;
    }

    public string GetStringRepresentation()
        => Kind == VariantKind.Numeric ? NumericValue.ToString(CultureInfo.InvariantCulture) : StringValue ?? string.Empty;
}
