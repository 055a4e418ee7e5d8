/*
 * The stored points of one variable, as returned by history queries.
 */
namespace Telvalor.Techno.Contracts.Historizer.Models;

[GenerateSerializer]
public record VariableHistory(ObjectVariableName Variable, List<VariableValue> Values);
