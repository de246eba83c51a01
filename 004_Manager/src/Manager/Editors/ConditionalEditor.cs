/*
 * Edits a Conditional's rules in a rules dialog seeded with its current rules. The new rules are
 * written back, and true returned, only when the dialog returns OK.
 */
using System;
using System.Windows.Forms;
using Manager.TypeEditors.RulesEditor;
using Model.Actions;

namespace Manager.Editors
{
    public class ConditionalEditor : IEditor
    {
        public bool Edit(object obj, Form owner)
        {
            var conditional = (Conditional)obj;
            var presenter = new RulesFormPresenter(conditional.Rules);

            if (presenter.ShowDialog() != DialogResult.OK)
                return false;

            // GetRules is read only after OK, so cancelling leaves the existing rules untouched.
            conditional.Rules = presenter.GetRules();

            return true;
        }

        public Type Type => typeof(Conditional);
    }
}
