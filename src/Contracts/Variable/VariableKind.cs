/*
 * Value type of a variable: a number or a string.
 */
namespace Telvalor.Techno.Contracts.Variable;

public enum VariableKind
{
    Number,
    String
}
