/*
 * Persisted registry state: one list holding every handbook root entity.
 */
using Orleans;
using System.Collections.Generic;

namespace Telvalor.Techno.Handbook;

[GenerateSerializer]
public class HandbookRegistryGrainState
{
    [Id(0)]
    public List<HandbookNodeEntity> Handbooks { get; set; } = new();
}
