/*
 * Undoable action that adds an object to a parent's children and puts its tree node just before
 * the parent's last node; Undo removes both.
 */
using Model;
using System.Windows.Forms;

namespace Manager.UndoableActions
{
    public class AddObjectUndoableAction : IUndoableAction
    {
        readonly TreeNode _newNode;
        readonly IParent _parent;
        readonly TreeNode _parentNode;

        public AddObjectUndoableAction(TreeNode newNode, IParent parent, TreeNode parentNode)
        {
            _newNode = newNode;
            _parent = parent;
            _parentNode = parentNode;
        }

        public void Do()
        {
            // Example: with nodes [A, B, ..], Count - 1 is 2, so the new node lands at index 2 and
            // .. moves to index 3.
            _parent.Children.Add(((PersistentObject)_newNode.Tag));

            // -1 used below because .. is always the last node of every node;
            _parentNode.Nodes.Insert(_parentNode.Nodes.Count - 1, _newNode);
        }

        public void Undo()
        {
            _parent.Children.Remove(((PersistentObject)_newNode.Tag));
            _parentNode.Nodes.Remove(_newNode);
        }
    }
}
