namespace Telvalor.Techno.Contracts.Historizer;

/// <summary>
/// Buffers the values of historized variables, writes them to the history database and passes
/// every value on to the router.
/// </summary>
public interface IHistorizerGrain : IWarmer
{
    Task WriteToDatabase();
}
