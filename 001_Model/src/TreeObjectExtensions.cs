/*
 * Finds a node's parent and ancestors by searching down the tree from a given root. GetParent is a
 * depth-first search for the IParent whose Children contain the node. GetAncestors repeats that
 * search for each step upward. HasRunAsAncestor asks whether any of those ancestors is a RunAs.
 */
namespace Model;

using System.Collections.Generic;
using System.Linq;
using Model.Actions;

public static class TreeObjectExtensions
{
    public static ITreeObject? GetParent(this ITreeObject treeObject, ITreeObject root)
    {
        if (root is not IParent parent)
            return null;

        // Compares by reference. The result is null when the node is the root itself or is not
        // under the root.
        if (parent.Children.Any(child => child == treeObject))
            return root;

        return parent
               .Children
               .OfType<ITreeObject>()
               .Select(treeObject.GetParent)
               .FirstOrDefault(parent => parent != null);
    }

    public static IEnumerable<ITreeObject> GetAncestors(this ITreeObject treeObject, ITreeObject root)
    {
        // Each step searches again from the root, yielding the parent, then the grandparent, and
        // so on up to the root.
        while ((treeObject = treeObject.GetParent(root)) != null)
            yield return treeObject;
    }

    public static bool HasRunAsAncestor(this ITreeObject treeObject, ITreeObject root)
    {
        return treeObject.GetAncestors(root).OfType<RunAs>().Any();
    }
}
