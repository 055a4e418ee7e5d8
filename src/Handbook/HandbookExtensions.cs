/*
 * Extension helpers for handbook trees: a depth-first lookup of a node by name that also reports
 * its direct parent, and recursive conversions between the contract types and the stored entity
 * types. The mappers rebuild every level of Children, so the result shares no node objects with
 * the input tree.
 */
using Telvalor.Techno.AttributeRegistry;
using Telvalor.Techno.Contracts.Attribute;
using Telvalor.Techno.Contracts.Handbook;
using System.Linq;

namespace Telvalor.Techno.Handbook;

public static class HandbookExtensions
{
    /// <summary>
    /// Searches only descendants, never self; each child is tested before its own subtree, so the
    /// first depth-first match wins and parent is the node whose Children hold it.
    /// </summary>
    public static HandbookNodeEntity? GetChildNodeRecursively(this HandbookNodeEntity self, string name, out HandbookNodeEntity? parent)
    {
        foreach (var childNode in self.Children)
        {
            if (childNode.Name == name)
            {
                parent = self;
                return childNode;
            }

            var node = childNode.GetChildNodeRecursively(name, out var newParent);
            if (node != null)
            {
                parent = newParent;
                return node;
            }
        }

        parent = null;
        return null;
    }

    public static bool CheckChildNodeExists(this HandbookNodeEntity self, string name)
    {
        return self.GetChildNodeRecursively(name, out _) != null;
    }

    public static HandbookNode Map(this HandbookNodeEntity self)
    {
        return new HandbookNode(self.Name, self.Value, self.Children.Select(Map).ToList());
    }

    public static HandbookNodeEntity Map(this HandbookNode self)
    {
        return new HandbookNodeEntity(self.Name, self.Value, self.Children.Select(Map).ToList());
    }

    public static AttributeEntity Map(this AttributeDefinition self)
    {
        return new AttributeEntity(self.Name, self.DisplayName, self.Kind, self.HandbookName);
    }

    public static AttributeDefinition Map(this AttributeEntity self)
    {
        return new AttributeDefinition(self.Name, self.DisplayName, self.Kind, self.HandbookName);
    }
}
