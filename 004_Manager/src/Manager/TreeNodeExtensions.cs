using System.Windows.Forms;
using Manager.UI;
using Model;

namespace Manager
{
    /// <summary>
    /// The tag of the last node ("..") of every parent that can take more children: choosing it adds one.
    /// </summary>
    public class AddNewObjectTag
    {
    }

    public static class TreeNodeExtensions
    {
        public static bool IsAddNode(this TreeNode node)
        {
            return node.Tag is AddNewObjectTag;
        }

        public static bool CanDelete(this TreeNode node)
        {
            return node.Parent?.Tag is IParent parent && !parent.FixedChildren && !node.IsAddNode();
        }

        public static bool CanPaste(this TreeNode node)
        {
            var target = PasteTarget(node);
            var obj = PDClipBoard.GetObjectFromClipboard();
            return target != null && obj != null && ((IParent)target.Tag).GetChildType(target.Nodes.Count - 1).IsInstanceOfType(obj);
        }

        /// <summary>The node that pasted objects join: the node itself if it takes children, else its parent.</summary>
        public static TreeNode PasteTarget(this TreeNode node)
        {
            if (!node.IsAddNode() && node.Tag is IParent parent && !parent.FixedChildren)
                return node;
            return node.Parent?.Tag is IParent parentOfNode && !parentOfNode.FixedChildren ? node.Parent : null;
        }

        public static bool IsBottomNode(this TreeNode node)
        {
            return node.NextNode == null || node.NextNode.IsAddNode();
        }
    }
}
