/*
 * Extension methods that search a handbook node tree for a child by name and convert nodes and
 * attribute definitions between contract types and entity types. The search and the two node
 * mappings recurse through the whole subtree.
 */
using System.Linq;
using Telvalor.Techno.AttributeRegistry;
using Telvalor.Techno.Contracts.Attribute;
using Telvalor.Techno.Contracts.Handbook;

namespace Telvalor.Techno.TechnoGrains.Handbook;

public static class HandbookExtensions
{
  /// <summary>
  /// Searches depth-first: each child is compared before its own subtree, and its subtree is
  /// searched before the next sibling. The first match is returned, and `parent` is the node whose
  /// `Children` holds it. The starting node itself is never matched.
  /// </summary>
  public static HandbookNodeEntity? GetChildNodeRecursively(this HandbookNodeEntity self, string name, out HandbookNodeEntity? parent)
  {
    foreach (var child in self.Children)
    {
      if (child.Name == name)
      {
        parent = self;
        return child;
      }

      // `subParent` is passed up unchanged, so `parent` is the match's direct holder rather than
      // this node.
      var subChild = GetChildNodeRecursively(child, name, out var subParent);
      if (subChild != null)
      {
        parent = subParent;
        return subChild;
      }
    }

    parent = null;
    return null;
  }

  public static bool CheckChildNodeExists(this HandbookNodeEntity self, string name)
  {
    return GetChildNodeRecursively(self, name, out _) != null;
  }

  /// <summary>
  /// Rebuilds the whole subtree into new lists, with one recursion level per tree depth.
  /// </summary>
  public static HandbookNode Map(this HandbookNodeEntity self)
  {
    return new HandbookNode(
      self.Name,
      self.Value,
      self.Children.Select(Map).ToList()
      );
  }

  public static HandbookNodeEntity Map(this HandbookNode self)
  {
    return new HandbookNodeEntity(
      self.Name,
      self.Value,
      self.Children.Select(Map).ToList()
    );
  }

  public static AttributeEntity Map(this AttributeDefinition self)
  {
    return new AttributeEntity(
      self.Name,
      self.DisplayName,
      self.Kind,
      self.HandbookName
    );
  }

  public static AttributeDefinition Map(this AttributeEntity self)
  {
    return new AttributeDefinition(
      self.Name,
      self.DisplayName,
      self.Kind,
      self.HandbookName
    );
  }
}
