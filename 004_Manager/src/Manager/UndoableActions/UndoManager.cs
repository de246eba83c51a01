/*
 * Keeps undo and redo stacks of actions and calls an optional callback after each Do, Undo and
 * ReDo.
 */
using System;
using System.Collections.Generic;

namespace Manager.UndoableActions
{
    public class UndoManager
    {
        readonly Stack<IUndoableAction> _undoStack = new Stack<IUndoableAction>();
        readonly Stack<IUndoableAction> _redoStack = new Stack<IUndoableAction>();

        public Action OnDo;
        public Action OnUndo;
        public Action OnRedo;

        public void Do(IUndoableAction action)
        {
            action.Do();
            // If action.Do throws, nothing is pushed and the redo stack is kept.
            _undoStack.Push(action);
            // A new action invalidates the redo history.
            _redoStack.Clear();
            if (OnDo != null) OnDo();
        }

        public void Undo()
        {
            if (CanUndo())
            {
                var action = _undoStack.Pop();
                action.Undo();
                _redoStack.Push(action);
            }
            // The callback runs even when there was nothing to undo.
            if (OnUndo != null) OnUndo();
        }

        public bool CanUndo()
        {
            return _undoStack.Count > 0;
        }
        
        public void ReDo()
        {
            if (CanRedo())
            {
                var action = _redoStack.Pop();
                // Redo calls Do again on the same action object, so actions must support Do after
                // Undo.
                action.Do();
                _undoStack.Push(action);
            }
            if (OnRedo != null) OnRedo();
        }

        public bool CanRedo()
        {
            return _redoStack.Count > 0;
        }
    }
}
