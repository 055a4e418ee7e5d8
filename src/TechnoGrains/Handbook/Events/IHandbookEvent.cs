using Telvalor.Techno.Contracts.Events;

namespace Telvalor.Techno.TechnoGrains.Handbook.Events;

/// <summary>
/// A change of the handbook registry, published on the project stream.
/// </summary>
public interface IHandbookEvent : ITechnoEvent
{
}
