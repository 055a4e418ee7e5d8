/*
 * Common marker for deletion events of every instance kind; it only identifies the grain.
 */
namespace Telvalor.Techno.Contracts.Events.InstanceEvents;

public interface ITechnoInstanceDeletedEvent : ITechnoEvent
{
}
