/*
 * Event recorded when a simulator object is deleted, naming only the grain.
 */
using Telvalor.Techno.Contracts.Events.InstanceEvents;

namespace Telvalor.Techno.Contracts.Simulator.Events;

[GenerateSerializer]
public record SimulatorDeletedEvent(string GrainName, string GrainType) : ITechnoInstanceDeletedEvent;
