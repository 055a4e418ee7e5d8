/*
 * Tells which of a Variant's two values is set.
 */
namespace Telvalor.Techno.Contracts;

public enum VariantKind
{
    Numeric,
    String
}
