/*
 * Edits a Script action's code and language in a script editor dialog seeded with both current
 * values.
 */
using System;
using System.Windows.Forms;
using Manager.TypeEditors.ScriptEditor;
using Model.Actions.Script;

namespace Manager.Editors
{
    public class ScriptEditor : IEditor
    {
        public bool Edit(object obj, Form owner)
        {
            var scriptAction = (Script)obj;

            var presenter = new ScriptEditorFormPresenter { Language = scriptAction.Language, Script = scriptAction.Code };

            if (presenter.ShowDialog(owner) != DialogResult.OK)
                return false;

            // Code and language are written back together, and only when the dialog returns OK.
            scriptAction.Code = presenter.Script;
            scriptAction.Language = presenter.Language;

            return true;
        }

        public Type Type => typeof(Script);
    }
}
