/*
 * Identifies a variable by its object name and variable name together.
 */
namespace Telvalor.Techno.Contracts.Historizer.Models;

[GenerateSerializer]
public record ObjectVariableName(string ObjectName, string VarName);
