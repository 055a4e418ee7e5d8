namespace Telvalor.Techno.Shared.Utility;

/// <summary>
/// Conversion helpers that handlers import statically.
/// </summary>
public static class Conversion
{
}
