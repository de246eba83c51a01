/*
 * Undoable action that swaps a node with its next sibling, in both the tree and the parent
 * object's children list, using the same index for both.
 */
using System;
using System.Windows.Forms;
using Model;

namespace Manager.UndoableActions
{
    public class MoveDownUndoableAction : IUndoableAction
    {
        readonly TreeNode _node;
        readonly TreeNode _parentNode;
        readonly int _oldIndex;

        public MoveDownUndoableAction(TreeNode node)
        {
            _node = node;
            _parentNode = _node.Parent;
            if (_parentNode == null) throw new ApplicationException("Node must have a parent to move up");
            _oldIndex = _parentNode.Nodes.IndexOf(_node);
            // Nodes that the IsBottomNode check reports as bottom are refused.
            if (node.IsBottomNode()) throw new ApplicationException("Can't move bottom object down");
        }

        public void Do()
        {
            _parentNode.Nodes.RemoveAt(_oldIndex);
            // Example: [A, B, C] with A at 0: removing gives [B, C], and inserting at 1 gives [B,
            // A, C].
            _parentNode.Nodes.Insert(_oldIndex + 1, _node);

            var parentObject = (IParent)_parentNode.Tag;
            var nodeObject = (PersistentObject)_node.Tag;

            parentObject.Children.RemoveAt(_oldIndex);
            parentObject.Children.Insert(_oldIndex + 1, (PersistentObject)_node.Tag);
        }

        public void Undo()
        {
            // Undo takes the node back out of oldIndex + 1 and reinserts it at its original index.
            _parentNode.Nodes.RemoveAt(_oldIndex + 1);
            _parentNode.Nodes.Insert(_oldIndex, _node);

            var parentObject = (IParent)_parentNode.Tag;
            var nodeObject = (PersistentObject)_node.Tag;

            parentObject.Children.RemoveAt(_oldIndex + 1);
            parentObject.Children.Insert(_oldIndex, (PersistentObject)_node.Tag);
        }
    }
}
