using System.Windows.Forms;
using Model;

namespace Manager.UndoableActions
{
    public class MoveUndoableAction : IUndoableAction
    {
        readonly TreeNode _sourceNode;
        readonly TreeNode _sourceParentNode;
        readonly TreeNode _targetParentNode;
        readonly int _sourceIndex;
        readonly int _targetIndex;
        readonly IParent _sourceParentObject;
        readonly IParent _targetParentObject;

        /// <summary>
        /// Moves sourceNode to targetNode's position, within one parent or across two; both nodes
        /// must have a parent whose Tag is an IParent.
        /// </summary>
        public MoveUndoableAction(TreeNode sourceNode, TreeNode targetNode)
        {
            _sourceNode = sourceNode;
            _sourceParentNode = sourceNode.Parent;
            _targetParentNode = targetNode.Parent;

            _sourceParentObject = (IParent)_sourceParentNode.Tag;
            _targetParentObject = (IParent)_targetParentNode.Tag;

            _sourceIndex = _sourceNode.Index;
            // Example: A,B,C,D moving A onto C: target 2 becomes 1; removing A leaves B,C,D and
            // inserting gives B,A,C,D.
            _targetIndex = targetNode.Index;

            // If we're to move in the same folder, and the new index is higher
            // than the old index, we need to take into account that the nodes
            // have moved down one index, so we need to compensate by lowering
            // the target index to be one lower.
            if (_sourceParentNode == _targetParentNode && _targetIndex > _sourceIndex) _targetIndex--;
        }

        public void Do()
        {
            // The tree node is removed by reference but the model child by index, so the two lists
            // must match in order.
            _sourceParentNode.Nodes.Remove(_sourceNode);
            _targetParentNode.Nodes.Insert(_targetIndex, _sourceNode);

            _sourceParentObject.Children.RemoveAt(_sourceIndex);
            _targetParentObject.Children.Insert(_targetIndex, (PersistentObject)_sourceNode.Tag);
        }

        public void Undo()
        {
            // Removal comes before reinsertion, so with one shared parent _sourceIndex is applied
            // to the list as it was before Do.
            _targetParentObject.Children.RemoveAt(_targetIndex);
            _sourceParentObject.Children.Insert(_sourceIndex, (PersistentObject)_sourceNode.Tag);

            _targetParentNode.Nodes.RemoveAt(_targetIndex);
            _sourceParentNode.Nodes.Insert(_sourceIndex, _sourceNode);
        }
    }
}
