/*
 * GrainName is the scope and MemberName the object added to it.
 */
using Telvalor.Techno.Contracts.Events;

namespace Telvalor.Techno.Contracts.Scope.Events;

[GenerateSerializer]
public record ScopeMemberAddedEvent(string GrainName, string GrainType, string MemberName) : ITechnoEvent;
