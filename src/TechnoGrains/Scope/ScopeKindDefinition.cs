/*
 * Pairs the kind name "scope" with the IScopeGrain grain interface.
 */
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Scope;

namespace Telvalor.Techno.TechnoGrains.Scope;

public class ScopeKindDefinition : ITechnoKindDefinition
{
    public string Kind => "scope";
    public Type ObjectType => typeof(IScopeGrain);
}
