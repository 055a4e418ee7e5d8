/*
 * Hosts an Orleans silo with localhost clustering and sets it up with in-memory grain storage,
 * streams and reminders, JSON grain state, error serialization, a MongoDB database and the techno
 * and ClickHouse historian services. At startup it runs the historizer startup task and the
 * warm-up that activates the warmer grains.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using Orleans.Hosting;
using Orleans.Serialization;
using Orleans.Serialization.Configuration;
using Orleans.Storage;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Historizer;
using Telvalor.Techno.Historizer.ClickHouse;

namespace Telvalor.Techno;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // The content root is the binary folder, so configuration files are read from beside the
        // executable whatever the working directory is.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.UseOrleans(silo => ConfigureSilo(silo.UseLocalhostClustering()));
        await builder.Build().RunAsync();
    }

    /// <summary>
    /// The silo as the program joins it, apart from clustering; settings come from the "Historian"
    /// and "Mongo" sections of the silo configuration.
    /// </summary>
    public static ISiloBuilder ConfigureSilo(ISiloBuilder silo)
    {
        var configuration = silo.Configuration;
        // All grain state, stream subscriptions and reminders live in memory and are lost when the
        // silo stops; PubSubStore is the storage name Orleans streams use by default.
        silo.AddMemoryGrainStorage("mainStateStore")
            .AddMemoryGrainStorage("TechnoOperativeState")
            .AddMemoryGrainStorage("PubSubStore")
            .AddMemoryStreams("StreamProvider")
            .UseInMemoryReminderService()
            .AddStartupTask<HistorizerStartupTask>()
            .AddStartupTask(WarmAsync);

        // Grain state is stored as JSON, which names the state types of this assembly.
        silo.Services.Configure<TypeManifestOptions>(o => o.AllowedAssemblies.Add(typeof(Program).Assembly.GetName().Name!));
        silo.Services.AddSingleton<IGrainStorageSerializer>(sp =>
            new JsonGrainStorageSerializer(ActivatorUtilities.GetServiceOrCreateInstance<OrleansJsonSerializer>(sp)));

        AddErrorSerialization(silo.Services);

        // Guids are stored in the standard representation; TryRegister leaves any Guid serializer
        // registered earlier in place.
        BsonSerializer.TryRegisterSerializer(new GuidSerializer(GuidRepresentation.Standard));
        // The database is resolved once, on first use, from Mongo:ConnectionString and
        // Mongo:Database.
        silo.Services.AddSingleton(_ => new MongoClient(configuration["Mongo:ConnectionString"])
            .GetDatabase(configuration["Mongo:Database"]));

        silo.Services.AddTechnoServices(configuration)
            .AddClickHouseHistorianServices(configuration);
        return silo;
    }

    /// <summary>
    /// Lets the validation and scope hierarchy errors that grains throw reach the caller; clients
    /// register it too.
    /// </summary>
    public static IServiceCollection AddErrorSerialization(IServiceCollection services)
        => services.Configure<ExceptionSerializationOptions>(o =>
            {
                // These are namespace prefixes, so exceptions from any Telvalor sub-namespace
                // qualify as well.
                o.SupportedNamespacePrefixes.Add("FluentValidation");
                o.SupportedNamespacePrefixes.Add("Telvalor");
            })
            .AddSerializer(s => s.AddJsonSerializer(isSupported: t => t.Namespace == "FluentValidation.Results"));

    /// <summary>
    /// Activates every IWarmer grain class at Guid.Empty.
    /// </summary>
    private static async Task WarmAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        var factory = services.GetRequiredService<IGrainFactory>();
        var logger = services.GetRequiredService<ILogger<IWarmer>>();
        // Only this assembly is scanned: concrete Grain subclasses that implement IWarmer.
        var warmers = typeof(Program).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Grain)) && !t.IsAbstract && typeof(IWarmer).IsAssignableFrom(t));
        foreach (var warmer in warmers)
        {
            // The class full name selects the implementation when several classes implement
            // IWarmer. Warmers run one after another, so an exception from one Warm stops the
            // rest.
            await factory.GetGrain<IWarmer>(Guid.Empty, warmer.FullName).Warm();
            logger.LogInformation("Warmed {Grain}", warmer.FullName);
        }
    }
}
