using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using Model.Actions;

namespace Manager.TypeEditors.PowerShellEditor
{
    /// <summary>
    /// Property-grid editor for a PowerShellAction's code string, shown as a modal dialog.
    /// </summary>
    internal class PowerShellTypeEditor : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // A null context, or one whose instance is not a PowerShellAction, throws
            // ArgumentNullException.
            if (!(context?.Instance is PowerShellAction))
            {
                throw new ArgumentNullException(nameof(PowerShellTypeEditor) + "::EditValue");
            }

            // A value that is not a string gives the editor null text.
            using var presenter = new PowerShellEditorPresenter { Code = value as string };

            // The dialog opens with no owner. It returns the edited code on OK; otherwise the
            // original value is returned unchanged.
            return presenter.ShowDialog(null) ? presenter.Code : value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
}
