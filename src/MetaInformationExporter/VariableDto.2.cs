using Orleans;

namespace Telvalor.Techno.MetaInformationExporter;

/// <summary>
/// VariableSipHash is the hash of object name and variable name, and attribute rows point back to
/// it.
/// </summary>
[GenerateSerializer]
public record VariableDto(
   ulong VariableSipHash,
   string ObjectName,
   string VariableName,
   string VariableDisplayName,
   string ObjectTemplateName,
   string VariableKind);
