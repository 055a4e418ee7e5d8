using Microsoft.Extensions.DependencyInjection;

namespace Telvalor.Techno.Shared;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers T as the reference to its one grain, the one at Guid.Empty.
    /// </summary>
    public static IServiceCollection AddSingletonGrain<T>(this IServiceCollection services) where T : class, IGrainWithGuidKey
        => services.AddSingleton(sp => sp.GetRequiredService<IGrainFactory>().GetGrain<T>(Guid.Empty));
}
