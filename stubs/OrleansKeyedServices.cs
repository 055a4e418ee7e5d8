// Stand-in for the keyed-service helpers of Orleans 7 that Orleans 10 no longer has
// (AddTransientKeyedService, GetRequiredServiceByKey, GetRequiredServiceByName). They hand on to
// .NET keyed dependency injection, under which Orleans 10 registers its named providers.
using Microsoft.Extensions.DependencyInjection;

namespace Orleans.Runtime;

public static class OrleansKeyedServices
{
    public static IServiceCollection AddTransientKeyedService<TKey, TService, TImplementation>(this IServiceCollection services, TKey key)
        where TService : class
        where TImplementation : class, TService
        => services.AddKeyedTransient<TService, TImplementation>(key);

    public static TService GetRequiredServiceByKey<TKey, TService>(this IServiceProvider services, TKey key) where TService : notnull
        => services.GetRequiredKeyedService<TService>(key);

    public static TService GetRequiredServiceByName<TService>(this IServiceProvider services, string name) where TService : notnull
        => services.GetRequiredKeyedService<TService>(name);
}
