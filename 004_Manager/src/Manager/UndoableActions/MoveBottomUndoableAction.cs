/*
 * Undoable action that moves a node, and its object in the parent's children, to the last
 * position. When the last node is tagged AddNewObjectTag, the moved node goes just before it. The
 * target index is worked out in Do and stored, so Undo relies on a prior Do.
 */
using Model;
using System;
using System.Windows.Forms;

namespace Manager.UndoableActions
{
    public class MoveBottomUndoableAction : IUndoableAction
    {
        private readonly TreeNode _node;
        private readonly TreeNode _parentNode;
        private readonly int _oldIndex;
        private int _bottomIndex;

        public MoveBottomUndoableAction(TreeNode node)
        {
            _node = node;
            _parentNode = _node.Parent;
            if (_parentNode == null) throw new ApplicationException("Node must have a parent to move up");
            _oldIndex = _parentNode.Nodes.IndexOf(_node);
            if (node.IsBottomNode()) throw new ApplicationException("Can't move bottom object down");
        }

        public void Do()
        {
            // -1 to accommodate ".."
            _bottomIndex = _parentNode.Nodes.Count - 1;
            // Example: nodes [A, B, C, X], with X tagged AddNewObjectTag, give a bottom index of
            // 2, and moving A yields [B, C, A, X]; without the tag the index is 3 and A goes to
            // the very end.
            if (_parentNode.Nodes[_bottomIndex].Tag is AddNewObjectTag) _bottomIndex--;

            _parentNode.Nodes.RemoveAt(_oldIndex);
            _parentNode.Nodes.Insert(_bottomIndex, _node);

            var parentObject = (IParent)_parentNode.Tag;
            var nodeObject = (PersistentObject)_node.Tag;

            parentObject.Children.RemoveAt(_oldIndex);
            parentObject.Children.Insert(_bottomIndex, (PersistentObject)_node.Tag);
        }

        public void Undo()
        {
            // Reverses Do using the bottom index that Do stored, first in the tree and then in the
            // model.
            _parentNode.Nodes.RemoveAt(_bottomIndex);
            _parentNode.Nodes.Insert(_oldIndex, _node);

            var parentObject = (IParent)_parentNode.Tag;
            var nodeObject = (PersistentObject)_node.Tag;

            parentObject.Children.RemoveAt(_bottomIndex);
            parentObject.Children.Insert(_oldIndex, (PersistentObject)_node.Tag);
        }
    }
}
