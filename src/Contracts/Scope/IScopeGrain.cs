namespace Telvalor.Techno.Contracts.Scope;

/// <summary>
/// An object that holds other objects as members; member alarms are active on the scope too.
/// </summary>
public interface IScopeGrain : ITechnoInstanceGrain
{
    Task AddMembers(IReadOnlyCollection<string> memberNames);
    Task<IReadOnlyCollection<string>> GetMembers();
    Task RemoveMember(IReadOnlyCollection<string> memberNames);
}
