namespace Telvalor.Techno.Contracts.Variable;

/// <summary>
/// A simulator variable: the generated value shifted by AmplitudeOffset.
/// </summary>
[GenerateSerializer]
public class SimVariableDefinition : VariableDefinition
{
    [Id(0)] public double AmplitudeOffset { get; set; }
}
