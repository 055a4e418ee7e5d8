namespace Telvalor.Techno.Contracts.Exchange;

/// <summary>
/// OPC DA quality codes.
/// </summary>
public enum OpcDaQuality
{
    Good = 192
}
