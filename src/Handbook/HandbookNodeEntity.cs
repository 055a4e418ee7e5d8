/*
 * Stored form of one handbook node, serialized by Orleans with fixed member ids; Name is fixed
 * after construction while Value can change. The two-argument constructor keeps the empty
 * initialized Children list.
 */
using Orleans;
using System.Collections.Generic;

namespace Telvalor.Techno.Handbook;

[GenerateSerializer]
public class HandbookNodeEntity
{
    [Id(0)]
    public string Name { get; }
    
    [Id(1)]
    public string Value { get; set; }
    
    [Id(2)]
    public List<HandbookNodeEntity> Children { get; } = new();

    [Newtonsoft.Json.JsonConstructor]
    public HandbookNodeEntity(string name, string value, List<HandbookNodeEntity> children)
    {
        this.Name = name;
        this.Value = value;
        this.Children = children;
    }

    public HandbookNodeEntity(string name, string value)
    {
        this.Name = name;
        this.Value = value;
    }
}
