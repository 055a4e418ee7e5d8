namespace Telvalor.Techno.MetaInformationExporter;

/// <summary>
/// An attribute value of an object; SipHash is the hash of the object name.
/// </summary>
public record ObjectAttributeDto(ulong SipHash, string ObjectName, string Name, string DisplayName, string Value);
