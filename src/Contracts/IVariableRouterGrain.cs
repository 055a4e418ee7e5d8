/*
 * Router service contract; it only inherits Warm from IWarmer.
 */
namespace Telvalor.Techno.Contracts;

public interface IVariableRouterGrain : IWarmer
{
}
