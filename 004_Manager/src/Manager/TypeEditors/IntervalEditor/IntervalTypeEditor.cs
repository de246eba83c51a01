using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Model.Actions;

namespace Manager.TypeEditors.IntervalTypeEditor
{
    /// <summary>
    /// Property-grid editor that opens the interval dialog modally for an Interval value.
    /// </summary>
    public class IntervalTypeEditor : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Any value that is not an Interval throws, including null.
            if (!(value is Interval interval))
            {
                throw new ApplicationException("Value not Interval");
            }

            // Without the editor service no dialog can be shown, so the value is returned
            // unchanged.
            if (!(provider.GetService(typeof(IWindowsFormsEditorService)) is IWindowsFormsEditorService editorService))
            {
                return interval;
            }

            var editor = new IntervalEditorPresenter(interval);

            // The form is disposed after the dialog closes. OK returns a freshly built Interval;
            // anything else returns the original object.
            using (editor.Form)
                return editorService.ShowDialog(editor.Form) == DialogResult.OK ? editor.Interval : interval;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
}
