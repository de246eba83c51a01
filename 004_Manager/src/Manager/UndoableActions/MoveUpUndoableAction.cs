/*
 * Undoable action that swaps a node with its previous sibling, applying the same index arithmetic
 * to the tree nodes and to the parent object's children.
 */
using System;
using System.Windows.Forms;

namespace Manager.UndoableActions
{
    public class MoveUpUndoableAction : IUndoableAction
    {
        readonly TreeNode _node;
        readonly TreeNode _parentNode;
        readonly int _oldIndex;

        public MoveUpUndoableAction(TreeNode node)
        {
            _node = node;
            _parentNode = _node.Parent;
            if (_parentNode == null) throw new ApplicationException("Node must have a parent to move up");
            _oldIndex = _parentNode.Nodes.IndexOf(_node);
            // A node at index 0 cannot go higher; -1 means it was not found under its parent.
            if (_oldIndex < 1) throw new ApplicationException("Can't move top object up");
        }

        public void Do()
        {
            _parentNode.Nodes.RemoveAt(_oldIndex);
            // Example: [A, B, C] with C at 2: removing gives [A, B], and inserting at 1 gives [A,
            // C, B].
            _parentNode.Nodes.Insert(_oldIndex - 1, _node);

            var parentObject = (Model.IParent)_parentNode.Tag;
            var nodeObject = (Model.PersistentObject)_node.Tag;

            parentObject.Children.RemoveAt(_oldIndex);
            parentObject.Children.Insert(_oldIndex - 1, (Model.PersistentObject)_node.Tag);
        }

        public void Undo()
        {
            // Undo removes the node from oldIndex - 1 and puts it back at its original index.
            _parentNode.Nodes.RemoveAt(_oldIndex - 1);
            _parentNode.Nodes.Insert(_oldIndex, _node);

            var parentObject = (Model.IParent)_parentNode.Tag;
            var nodeObject = (Model.PersistentObject)_node.Tag;

            parentObject.Children.RemoveAt(_oldIndex - 1);
            parentObject.Children.Insert(_oldIndex, (Model.PersistentObject)_node.Tag);
        }
    }
}
