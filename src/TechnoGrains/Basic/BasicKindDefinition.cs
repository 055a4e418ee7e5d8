/*
 * Maps the kind string "base" to IBasicGrain as its object type.
 */
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Basic;

namespace Telvalor.Techno.TechnoGrains.Basic;

public class BasicKindDefinition : ITechnoKindDefinition
{
    public string Kind => "base";
    public Type ObjectType => typeof(IBasicGrain);
}
