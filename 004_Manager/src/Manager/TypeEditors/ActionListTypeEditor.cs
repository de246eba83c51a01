using System;
using System.ComponentModel;
using System.Windows.Forms;
using Manager.UI;
using Model;

namespace Manager.TypeEditors
{
  // https://msdn.microsoft.com/en-us/library/65y78e2f(v=vs.110).aspx
  public class ActionListTypeEditor : System.Drawing.Design.UITypeEditor
  {
    // Provides working in a modal window.
    public override object EditValue(
        ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
      PersistentObject tree = value as PersistentObject;

      // Null also fails this check, so tree is non-null below.
      if (!(value is PersistentObject))
      {
        throw new ApplicationException("Expected to edit a tree object");
      }

      // Edits go to a deep copy, so a cancelled dialog leaves the original unchanged.
      PersistentObject clonedValues = tree.DeepClone();

      var configurationForm = new ConfigurationForm
      {
        // Title bar
        Text = (clonedValues as ITreeObject)?.Title
      };

      configurationForm.Load += OffsetFromParent;
      var presenter = new ConfigurationPresenter(configurationForm, clonedValues, null);

      var dr = presenter.ShowDialog(null);

      // Only OK returns the edited copy; every other result returns the original value.
      return dr == DialogResult.OK ? clonedValues : value;
    }

    static void OffsetFromParent(object sender, EventArgs e)
    {
      // Runs on Load, shifting the dialog 32 pixels right and down.
      var form = (Form) sender;
      form.Top = form. Top + 32;
      form.Left = form.Left + 32;
    }

    public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(
        ITypeDescriptorContext context)
    {
      // This will display a button on the PropertyGrid control. 
      // When you click the button, the UI Type editor  will
      // show a modal window.
      return System.Drawing.Design.UITypeEditorEditStyle.Modal;
    }
  }
}
