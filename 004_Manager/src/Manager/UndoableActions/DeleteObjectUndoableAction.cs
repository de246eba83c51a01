/*
 * Undoable delete that detaches a node from its tree parent and its object from the parent
 * object's children, remembering where to put them back.
 */
using System;
using System.Windows.Forms;
using Model;

namespace Manager.UndoableActions
{
    class DeleteObjectUndoableAction : IUndoableAction
    {
        readonly TreeNode _parentNode;
        readonly TreeNode _node;
        readonly PersistentObject _object;
        readonly IParent _parentObject;
        readonly int _index;

        public DeleteObjectUndoableAction(TreeNode selectedNode)
        {
            _parentNode = selectedNode.Parent;
            // A root node has no parent to delete from, so it is refused.
            if (_parentNode == null) throw new ApplicationException("Unable to delete root node");

            _node = selectedNode;
            _object = (PersistentObject)_node.Tag;
            _parentObject = (IParent)_parentNode.Tag;
            // This index comes from the model list and is reused for both the tree and the model
            // on Undo, so the two orders are assumed to match.
            _index = _parentObject.Children.IndexOf(_object);
        }

        public void Do()
        {
            _parentNode.Nodes.Remove(_node);
            _parentObject.Children.Remove(_object);
        }

        public void Undo()
        {
            _parentNode.Nodes.Insert(_index, _node);
            _parentObject.Children.Insert(_index, _object);
        }
    }
}
