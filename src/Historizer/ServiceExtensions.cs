/*
 * Registers the ClickHouse historian services: the connection provider, the history access
 * service, the query classes, telemetry, and validated Historian options. Queries are transient,
 * but every instance receives the same singleton connection provider and therefore the same
 * HttpClient when one is configured.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telvalor.Techno.Contracts.Historizer;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Historizer.ClickHouse;

namespace Telvalor.Techno.Historizer;

public static class ServiceExtensions
{
    public static IServiceCollection AddClickHouseHistorianServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Singleton so that a single HttpClient can be shared.
        // No disposal of HttpClient, refer to: https://stackoverflow.com/questions/15705092/do-httpclient-and-httpclienthandler-have-to-be-disposed/22561368#22561368
        services.AddSingleton<IClickHouseConnectionProvider, ClickHouseConnectionProvider>();

        // Transient registrations give a new instance on each resolution; none of these types
        // holds state beyond its injected dependencies.
        services.AddTransient<IHistoryAccessService, HistoryAccessService>();
        
        // ClickHouse Queries
        services.AddTransient<IDeleteVariableHistoryQuery, DeleteVariableHistoryQuery>();
        services.AddTransient<IGetVariableHistoryQuery, GetVariableHistoryQuery>();
        services.AddTransient<IGetVariablesHistoryByDateTimeQuery, GetVariablesHistoryByDateTimeQuery>();
        services.AddTransient<IWriteHistoryQuery, WriteHistoryQuery>();
        services.AddTransient<IGetVariableHistoryByDateTimeQuery, GetVariableHistoryByDateTimeQuery>();
        services.AddTransient<IGetVariablesHistoryWithPreviousQuery, GetVariablesHistoryWithPreviousQuery>();
        
        // A singleton keeps one Meter and one buffered-message total for the whole process.
        services.AddSingleton<IHistorizerTelemetry, HistorizerTelemetry>();

        // Both checks run when the host starts, because of ValidateOnStart. A missing section or a
        // blank ConnectionString stops startup with the matching message, not failing on first
        // use.
        services
            .AddOptions<HistorianSection>()
            .BindConfiguration(HistorianSection.SectionName)
            .Validate<IConfiguration>(
                (_, configuration) => configuration.GetSection(HistorianSection.SectionName).Exists(),
                "Historian: Historian section is missing")
            .Validate(
                section => !string.IsNullOrWhiteSpace(section.ConnectionString),
                "Historian: Connection string is missing")
            .ValidateOnStart();

        return services;
    }
}
