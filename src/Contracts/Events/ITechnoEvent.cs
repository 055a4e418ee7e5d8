namespace Telvalor.Techno.Contracts.Events;

/// <summary>
/// An event of a grain on the project stream; GrainType is the grain class's full name.
/// </summary>
public interface ITechnoEvent
{
    string GrainName { get; }
    string GrainType { get; }
}
