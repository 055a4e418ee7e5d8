/*
 * Registers the exporter's three ClickHouse repositories as transient implementations of their
 * interfaces, so every resolution creates a new instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Telvalor.Techno.MetaInformationExporter
{
  public static class ServiceExtensions
  {
    public static IServiceCollection AddMetaInformationExporterServices(this IServiceCollection services, IConfiguration _)
    {
      services.AddTransient<IAttributesRepository, ClickHouseAttributesRepository>();
      services.AddTransient<IVariablesRepository, ClickHouseVariablesRepository>();
      services.AddTransient<IObjectAttributesRepository, ClickHouseObjectAttributesRepository>();
      return services;
    }
  }
}
