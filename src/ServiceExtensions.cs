/*
 * Wires the techno module into a dependency-injection container through one extension method
 * called with the app's configuration. It registers two singleton grains, FluentValidation
 * validators scanned from two assemblies, shared services, the meta-information exporter and a set
 * of variable handlers. Several interfaces get more than one implementation so consumers can take
 * them as a collection, and each handler is added both as a plain IVariableHandler and under its
 * own Kind key.
 */
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Attribute;
using Telvalor.Techno.Contracts.Streams;
using Telvalor.Techno.DateTimeProvider;
using Telvalor.Techno.Handler.ChangeAlarm;
using Telvalor.Techno.Handler.DeviationAlarm;
using Telvalor.Techno.Handler.IoHandler;
using Telvalor.Techno.Handler.LimitAlarm;
using Telvalor.Techno.Handler.RocAlarm;
using Telvalor.Techno.Handler.ScalingHandler;
using Telvalor.Techno.Handler.ScriptHandler;
using Telvalor.Techno.MetaInformationExporter;
using Telvalor.Techno.Shared;
using Telvalor.Techno.TechnoGrains.Basic;
using Telvalor.Techno.TechnoGrains.Scope;
using Telvalor.Techno.TechnoGrains.Simulator;
using Telvalor.Techno.VariableRouter;
using Orleans.Runtime;

namespace Telvalor.Techno;

public static class ServiceExtensions
{
    public static IServiceCollection AddTechnoServices(this IServiceCollection services, IConfiguration config)
    {
        services.AddSingletonGrain<IAttributeRegistryGrain>();
        services.AddSingletonGrain<ITechnoGrainKindResolverGrain>();

        //////////////////////////////////////////////////////////////////
        // GrainInterface validators
        //
        services.AddValidatorsFromAssemblyContaining<BasicGrain>();
        //
        //////////////////////////////////////////////////////////////////


        //////////////////////////////////////////////////////////////////
        // Validators
        //
        services.AddValidatorsFromAssemblyContaining<TechnoState>();
        services.AddSingleton<IDateTimeProvider, RealDateTimeProvider>();
        // Two kind definitions share one interface; injecting IEnumerable<ITechnoKindDefinition>
        // yields both in this order, while a single ITechnoKindDefinition resolves to the last one
        // registered.
        services.AddSingleton<ITechnoKindDefinition, BasicKindDefinition>();
        services.AddSingleton<ITechnoKindDefinition, ScopeKindDefinition>();
        // Same pattern: the Basic, Scope and Simulator namespace providers are available together
        // as a collection.
        services.AddSingleton<IVariableStreamNamespaceProvider, BasicVariableStreamNamespaceProvider>();
        services.AddSingleton<IVariableStreamNamespaceProvider, ScopeVariableStreamNamespaceProvider>();
        services.AddSingleton<IVariableStreamNamespaceProvider, SimulatorVariableStreamNamespaceProvider>();
        services.AddSingleton<IVariableStreamNamespaceResolver, VariableStreamNamespaceResolver>();
        services.AddSingleton<IVariableRouterRepository, VariableRouterRepository>();
        // Scoped rather than singleton, so each DI scope gets its own provider instance.
        services.AddScoped<IInstanceVariableHandlerProvider, VariableHandlerProvider>();
        services.AddMetaInformationExporterServices(config);
        //
        //////////////////////////////////////////////////////////////////


        //////////////////////////////////////////////////////////////////
        // Variable handler implementations
        //
        services.AddSingleton<IScriptHandlerCompiler, ScriptHandlerCompiler>();
        // Every handler goes through the same helper, which registers it twice under its Kind
        // string.
        services.AddVariableHandler<IoHandler>(IoHandler.Kind);
        services.AddVariableHandler<LimitAlarmHandler>(LimitAlarmHandler.Kind);
        services.AddVariableHandler<ChangeAlarmHandler>(ChangeAlarmHandler.Kind);
        services.AddVariableHandler<RocAlarmHandler>(RocAlarmHandler.Kind);
        services.AddVariableHandler<DeviationAlarmHandler>(DeviationAlarmHandler.Kind);
        services.AddVariableHandler<ScalingHandler>(ScalingHandler.Kind);
        services.AddVariableHandler<ScriptHandler>(ScriptHandler.Kind);
        //
        //////////////////////////////////////////////////////////////////
        return services;
    }

    private static IServiceCollection AddVariableHandler<T>(this IServiceCollection services, string key) where T : class, IVariableHandler
    {
        // The unkeyed transient registration puts T into the collection of all IVariableHandler
        // implementations, with a new instance on each resolution.
        services.AddTransient<IVariableHandler, T>();
        // The keyed registration lets a caller request one handler by its key string.
        services.AddTransientKeyedService<string, IVariableHandler, T>(key);
        return services;
    }
}
