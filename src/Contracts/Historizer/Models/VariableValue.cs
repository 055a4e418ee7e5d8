namespace Telvalor.Techno.Contracts.Historizer.Models;

/// <summary>
/// One stored point: the numeric or text value, its quality and its original, processed and
/// inserted times.
/// </summary>
[GenerateSerializer]
public record VariableValue(
    double NumericValue,
    string StringValue,
    long Quality,
    DateTime OriginalUtc,
    DateTime ProcessedUtc,
    DateTime InsertedUtc);
