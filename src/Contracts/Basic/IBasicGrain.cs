/*
 * Marker contract for the basic object kind; it adds no members to ITechnoInstanceGrain.
 */
namespace Telvalor.Techno.Contracts.Basic;

public interface IBasicGrain : ITechnoInstanceGrain
{
}
