namespace Telvalor.Techno.Contracts;

/// <summary>
/// A service grain that the silo activates at start (key Guid.Empty) so its subscriptions exist early.
/// </summary>
public interface IWarmer : IGrainWithGuidKey
{
    Task Warm();
}
