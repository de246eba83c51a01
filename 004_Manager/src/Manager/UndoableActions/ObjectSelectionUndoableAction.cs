/*
 * Wraps another undoable action so the tree selection follows it. Do runs the wrapped action and
 * selects the new node, and Undo reverses it and restores the earlier selection.
 */
using Model;
using System.Windows.Forms;

namespace Manager.UndoableActions
{
    public class ObjectSelectionUndoableAction : IUndoableAction
    {
        readonly TreeView _treeView;
        readonly TreeNode _newNode;
        readonly TreeNode _oldNode;
        readonly IUndoableAction _baseAction;

        public ObjectSelectionUndoableAction(IUndoableAction baseAction, TreeView treeView, TreeNode newNode)
        {
            _treeView = treeView;
            _newNode = newNode;
            // The old selection is captured here, so this must be built before the wrapped action
            // changes the tree.
            _oldNode = treeView.SelectedNode;
            _baseAction = baseAction;
        }

        public void Do()
        {
            _baseAction.Do();
            _treeView.SelectedNode = _newNode;
        }

        public void Undo()
        {
            _baseAction.Undo();
            _treeView.SelectedNode = _oldNode;
        }
    }
}
