/*
 * Contract for an action that can be performed with Do and reversed with Undo.
 */
namespace Manager.UndoableActions
{
    public interface IUndoableAction
    {
        void Do();
        void Undo();
    }
}
