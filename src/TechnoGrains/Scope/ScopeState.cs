/*
 * Persisted definition of a scope: the shared techno fields plus member names and two numeric
 * embedded variables, whose names ScopeGrain uses when it pushes alarm counts.
 */
using Orleans;
using Telvalor.Techno.Shared;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.TechnoGrains.Scope;

[GenerateSerializer(GenerateFieldIds = GenerateFieldIds.PublicProperties)]
public class ScopeState : TechnoState
{
    public const string ActiveAlarmsCountVarName = "_ActiveAlarmsCount";
    public const string TicketedAlarmsCountVarName = "_TicketedAlarmsCount";

    /// <summary>
    /// A set, so each name is held once; ScopeGrain uses the results of Add and Remove to decide
    /// whether to emit events and save.
    /// </summary>
    public HashSet<string> ScopeMembers { get; set; } = new HashSet<string>();

    public override List<EmbeddedVariableDefinition> EmbeddedVariables =>
        new List<EmbeddedVariableDefinition>()
        {
            new EmbeddedVariableDefinition(
                name: ScopeState.ActiveAlarmsCountVarName,
                displayName: "Active alarms count",
                kind: VariableKind.Number),
            new EmbeddedVariableDefinition(
                name: ScopeState.TicketedAlarmsCountVarName,
                displayName: "Ticketed alarms count",
                kind: VariableKind.Number)
        };
}
