/*
 * Guid-keyed grain contract with one operation, ClearDbAndFlushCache.
 */
using Orleans;
using Orleans.Core;
using Orleans.Runtime;

namespace Telvalor.Techno.MetaInformationExporter
{
    public interface IMetaInformationExporterGrain : IGrainWithGuidKey
    {
        Task ClearDbAndFlushCache();
    }
}
