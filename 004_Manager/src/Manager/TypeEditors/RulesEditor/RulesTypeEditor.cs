/*
 * Gives a property grid a modal editor for a Rules value. A RulesFormPresenter opens on the
 * current Rules, or on new Rules when the value isn't one, and the edited rules replace the value
 * only when the dialog returns OK.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using Model.RulesEngine;

namespace Manager.TypeEditors.RulesEditor
{
    public class RulesTypeEditor : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var presenter = new RulesFormPresenter(value as Rules ?? new Rules());
            return presenter.ShowDialog() == DialogResult.OK ? presenter.GetRules() : value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
}
