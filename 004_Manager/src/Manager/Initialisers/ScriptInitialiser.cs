/*
 * Sets up a new Script action from a script editor dialog. Code and language are set only on OK.
 */
using System;
using System.Windows.Forms;
using Manager.TypeEditors.ScriptEditor;
using Model.Actions.Script;

namespace Manager.Initialisers
{
    public class ScriptInitialiser : IInitialiser
    {
        public bool Initialise(object obj, Form form, string driverName)
        {
            var scriptAction = (Script)obj;
            // The presenter is not seeded from the object, so the dialog opens with its own
            // defaults.
            var presenter = new ScriptEditorFormPresenter();

            if (presenter.ShowDialog(form) != DialogResult.OK)
                return false;

            scriptAction.Code = presenter.Script;
            scriptAction.Language = presenter.Language;
            return true;
        }

        public Type Type => typeof(Script);
    }
}
