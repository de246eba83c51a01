/*
 * Sets up a new Conditional by asking the user for its rules. True is returned only when the
 * dialog returns OK.
 */
using System;
using System.Windows.Forms;
using Manager.TypeEditors.RulesEditor;
using Model.Actions;
using Model.RulesEngine;

namespace Manager.Initialisers
{
    public class ConditionalInitialiser : IInitialiser
    {
        public bool Initialise(object obj, Form form, string driverName)
        {
            var conditional = (Conditional)obj;
            // The dialog starts from an empty Rules, unlike ConditionalEditor, which seeds it with
            // the object's existing rules; on cancel Rules is left unset.
            var presenter = new RulesFormPresenter(new Rules());

            if (presenter.ShowDialog() != DialogResult.OK)
                return false;

            conditional.Rules = presenter.GetRules();

            return true;
        }

        public Type Type => typeof(Conditional);
    }
}
