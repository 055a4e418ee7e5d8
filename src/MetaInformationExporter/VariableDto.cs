/*
 * Carries one variable as an Orleans-serializable record: its hash, the object it belongs to, its
 * name and display name, the object's template name and a kind string, with the hash matching what
 * AttributeDto holds as VariableSipHash.
 */
using Orleans;

namespace Telvalor.Techno.MetaInformationExporter;

[GenerateSerializer]
public class VariableDto
{
    public VariableDto(
        ulong variableSipHash,
        string objectName,
        string variableName,
        string variableDisplayName,
        string objectTemplateName,
        string variableKind)
    {
        VariableSipHash = variableSipHash;
        ObjectName = objectName;
        VariableName = variableName;
        VariableDisplayName = variableDisplayName;
        ObjectTemplateName = objectTemplateName;
        VariableKind = variableKind;
    }

    /// <summary>
    /// Ids are fixed per field for Orleans serialization; renumbering one breaks exchange with
    /// peers that use the old numbers.
    /// </summary>
    [Id(0)] public ulong VariableSipHash { get; set; }
    [Id(1)] public string ObjectName { get; set; }
    [Id(2)] public string VariableName { get; set; }
    [Id(3)] public string VariableDisplayName { get; set; }
    [Id(4)] public string ObjectTemplateName { get; set; }
    [Id(5)] public string VariableKind { get; set; }
}
