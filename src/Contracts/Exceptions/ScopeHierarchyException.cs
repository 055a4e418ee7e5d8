namespace Telvalor.Techno.Contracts.Exceptions;

/// <summary>
/// A scope membership change that would break the object tree.
/// </summary>
public class ScopeHierarchyException : Exception
{
    public ScopeHierarchyException(string message) : base(message)
    {
    }
}
