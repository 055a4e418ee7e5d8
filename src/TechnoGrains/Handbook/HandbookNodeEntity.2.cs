using System.Collections.Generic;
using Newtonsoft.Json;
using Orleans;

namespace Telvalor.Techno.TechnoGrains.Handbook;

[GenerateSerializer]
public class HandbookNodeEntity
{
  [JsonConstructor]
  public HandbookNodeEntity(string name, string value, List<HandbookNodeEntity> children)
  {
    this.Name = name;
    this.Value = value;
    this.Children = children;
  }
  /// <summary>
  /// Children stays the empty list from the initializer.
  /// </summary>
  public HandbookNodeEntity(string name, string value)
  {
    this.Name = name;
    this.Value = value;
  }

  /// <summary>
  /// Orleans field ids must stay fixed for existing data.
  /// </summary>
  [Id(0)]
  public string Name { get; }
  [Id(1)]
  public string Value { get; set; }
  [Id(2)]
  public List<HandbookNodeEntity> Children { get; } = new();
}
