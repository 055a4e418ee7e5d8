/*
 * Keeps in-memory caches of variables, variable attributes and object attributes, keyed by object
 * name. At activation it builds them from each grain in the project registry, then updates them
 * from instance created, updated and deleted events on its implicit stream. Each change completes
 * a signal. A background loop started at activation waits for that signal, then calls the grain
 * through its own reference to empty the three tables and rewrite them from the caches. The
 * repositories must have created their tables before the loop first flushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Attribute;
using Telvalor.Techno.Contracts.Events;
using Telvalor.Techno.Contracts.Events.InstanceEvents;
using Telvalor.Techno.Contracts.ProjectRegistry;
using Telvalor.Techno.Contracts.Variable;
using Telvalor.Techno.Shared;
using Orleans;
using Orleans.Streams;

namespace Telvalor.Techno.MetaInformationExporter;

[ImplicitStreamSubscription("ProjectRepositoryStream")]

public class MetaInformationExporterGrain: Grain, IMetaInformationExporterGrain, IAsyncObserver<ITechnoEvent>
{
   private readonly IAttributesRepository _attributesRepository;
   private readonly IVariablesRepository _variablesRepository;
   private readonly IAttributeRegistryGrain _attributeRegistryGrain;
   private readonly IObjectAttributesRepository _objectAttributesRepository;
   private readonly ILogger<MetaInformationExporterGrain> _logger;
   /// <summary>
   /// An update replaces an object's whole entry, so a flush writes only the latest state of each
   /// object.
   /// </summary>
   private readonly Dictionary<string,List<VariableDto>> _variablesByObjectNameCache=new();
   private readonly Dictionary<string, List<AttributeDto>> _variableAttributesByObjectNameCache =new();
   private readonly Dictionary<string, List<ObjectAttributeDto>> _attributesByObjectNameCache = new();

   /// <summary>
   /// The flush loop checks this token, and OnDeactivateAsync cancels it to end the loop.
   /// </summary>
   private CancellationTokenSource _cancellationTokenSource = new();

   /// <summary>
   /// TrySetResult leaves an already completed signal as it is, so a burst of events marks a single
   /// pending flush.
   /// </summary>
   private TaskCompletionSource _flushCacheNeedSignal = new();
   public MetaInformationExporterGrain(IAttributesRepository attributesRepository,
      IVariablesRepository variablesRepository, IAttributeRegistryGrain attributeRegistryGrain,
      IObjectAttributesRepository technoObjectAttributesRepository, ILogger<MetaInformationExporterGrain> logger)
   {
      _attributesRepository = attributesRepository;
      _variablesRepository = variablesRepository;
      _attributeRegistryGrain = attributeRegistryGrain;
      _objectAttributesRepository = technoObjectAttributesRepository;
      _logger = logger;
   }

   /// <summary>
   /// Tables must exist before the flush loop can write to them. A failure here is logged and
   /// fails the activation, so the next event or call activates the grain and tries again.
   /// </summary>
   public override async Task OnActivateAsync(CancellationToken cancellationToken)
   {
      await base.OnActivateAsync(cancellationToken);
      try
      {
         await _variablesRepository.EnsureTableCreatedAsync();
         await _attributesRepository.EnsureTableCreatedAsync();
         await _objectAttributesRepository.EnsureTableCreatedAsync();
         await InitCache();
         // This is set before the loop starts, because the loop reads it on every pass.
         _cancellationTokenSource = new CancellationTokenSource();

         // The loop is not awaited, so activation can finish and the loop keeps running until
         // cancelled.
         _ = Task.Run(InfiniteClearDbAndFlushCache);
         // The subscription is keyed by this grain's primary key on the same stream named in the
         // attribute.
         await Helpers.GetStreamAndSingleSubscribe(this.GetStreamProvider("StreamProvider"), this.GetPrimaryKey(), "ProjectRepositoryStream", this);
      }
      catch (Exception e)
      {
         _logger.LogError(e, "Failed to activate {Name}", GetType().Name);
         throw;
      }
   }

   public override Task OnDeactivateAsync(DeactivationReason reason, CancellationToken cancellationToken)
   {
      // Cancelling wakes the loop from its WaitAsync so that it stops.
      _cancellationTokenSource.Cancel();
      return Task.CompletedTask;
   }

   public Task OnCompletedAsync()
   {
      return Task.CompletedTask;
   }

   public Task OnErrorAsync(Exception ex)
   {
      _logger.LogError(ex, "Exception during stream handling");
      return Task.CompletedTask;
   }

   public async Task OnNextAsync(ITechnoEvent item, StreamSequenceToken? token = null)
   {
      switch (item)
      {
         case ITechnoInstanceCreatedEvent instanceCreated:
            // Plain, templated and embedded variables are merged into one sequence and cached
            // alike.
            await AddValuesInCache(item.GrainName,instanceCreated.Attributes,instanceCreated.Variables.Concat(instanceCreated.TemplatedVariables).Concat(instanceCreated.EmbeddedVariables),instanceCreated.ParentTemplate);
            _flushCacheNeedSignal.TrySetResult();
            break;
         case ITechnoInstanceUpdatedEvent instanceUpdated:
            await AddValuesInCache(item.GrainName, instanceUpdated.Attributes, instanceUpdated.Variables.Concat(instanceUpdated.TemplatedVariables).Concat(instanceUpdated.EmbeddedVariables),instanceUpdated.ParentTemplate);
            _flushCacheNeedSignal.TrySetResult();
            break;
         // The object is dropped from all three caches, so the next flush rewrites the tables
         // without it.
         case ITechnoInstanceDeletedEvent instanceDeleted:
            _variablesByObjectNameCache.Remove(instanceDeleted.GrainName);
            _variableAttributesByObjectNameCache.Remove(instanceDeleted.GrainName);
            _attributesByObjectNameCache.Remove(instanceDeleted.GrainName);
            _flushCacheNeedSignal.TrySetResult();
            break;
      }
   }

   /// <summary>
   /// Replaces whatever is cached for objectName, and fills in display names from the attribute
   /// registry, with an empty string when a key is unknown. Every object attribute gets the same
   /// id, Hash(objectName). For example, attribute "Unit" on variable "Temp" of object "Pump1" gets
   /// id Hash("Pump1","Temp","Unit") and var hash Hash("Pump1","Temp"), which equals that
   /// variable's own id and links the two rows.
   /// </summary>
   private async Task AddValuesInCache(string objectName, Dictionary<string, string> objectAttributes, IEnumerable<VariableDefinition> variables,string templateName)
   {
      _variablesByObjectNameCache[objectName] = new List<VariableDto>();
      _attributesByObjectNameCache[objectName]=new List<ObjectAttributeDto>();
      // Variable attributes go into a local list and are stored only once every variable has been
      // read.
      var attributes = new List<AttributeDto>();
      foreach (var attribute in objectAttributes)
      {
         var registryAttributeDefinition =
            await _attributeRegistryGrain.GetAttributeOrDefaultAsync(attribute.Key);
         _attributesByObjectNameCache[objectName].Add(new ObjectAttributeDto(SipHash.Hash(objectName),
            objectName, attribute.Key, registryAttributeDefinition?.DisplayName??string.Empty, attribute.Value));
      }

      foreach (var variable in variables)
      {
         _variablesByObjectNameCache[objectName].Add(new VariableDto(SipHash.Hash(objectName,variable.Name),objectName,variable.Name,variable.DisplayName,templateName,variable.Kind.ToString()));
         foreach (var attribute in variable.Attributes)
         {
            var registryAttributeDefinition =await _attributeRegistryGrain.GetAttributeOrDefaultAsync(attribute.Key);
            attributes.Add(new AttributeDto(
               SipHash.Hash(objectName, variable.Name, attribute.Key),objectName,
               SipHash.Hash(objectName, variable.Name), attribute.Key, registryAttributeDefinition?.DisplayName??string.Empty,
               attribute.Value));
         }
      }

      _variableAttributesByObjectNameCache[objectName] = attributes;
   }

   private async Task InitCache()
   {
      // The registry at Guid.Empty lists the grains, and each projection is fetched and cached one
      // at a time.
      var registries = await GrainFactory.GetGrain<IProjectRegistryGrain>(Guid.Empty).GetGrains();
      foreach (var registry in registries)
      {
         var projection = await GrainFactory.GetGrain<ITechnoGrain>(registry.GrainName,registry.GrainType).GetProjection();
         await AddValuesInCache(projection.Name,projection.Attributes, (projection.Variables).Concat(projection.TemplatedVariables),projection.ParentTemplate);
      }
   }

   private async Task InfiniteClearDbAndFlushCache()
   {
      while (!_cancellationTokenSource.IsCancellationRequested)
      {
         await _flushCacheNeedSignal.Task.WaitAsync(_cancellationTokenSource.Token);
         try
         {
            // The signal is replaced before the flush, so events that come while it runs or during
            // the pause lead to the next flush.
            _flushCacheNeedSignal = new TaskCompletionSource();

            // Calling through the grain reference runs the flush as a grain call rather than
            // directly on this thread-pool task.
            await this.AsReference<IMetaInformationExporterGrain>().ClearDbAndFlushCache();

            // The pause batches any events that arrive during it into the next flush, so there is
            // at most one flush per second plus flush time.
            await Task.Delay(1000);
         }
         catch(Exception e)
         {
            _logger.LogError("Flush cache failed with msg: {Message}", e.Message);
            // After a failure the signal is set again, so the loop retries at once.
            _flushCacheNeedSignal.TrySetResult();
         }
      }
   }

   /// <summary>
   /// Deletes all three tables first, then refills them from the caches. A failure partway through
   /// leaves the tables partly filled until the loop retries.
   /// </summary>
   public async Task ClearDbAndFlushCache()
   {
      await _variablesRepository.DeleteAllAsync();
      await _attributesRepository.DeleteAllAsync();
      await _objectAttributesRepository.DeleteAll();

      await _variablesRepository.AddRangeAsync(_variablesByObjectNameCache.Values.SelectMany(i=>i));
      await _attributesRepository.AddRangeAsync(_variableAttributesByObjectNameCache.Values.SelectMany(i=>i));
      await _objectAttributesRepository.AddRangeAsync(_attributesByObjectNameCache.Values.SelectMany(i=>i));
   }
}
