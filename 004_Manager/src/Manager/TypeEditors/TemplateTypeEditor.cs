/*
 * Supplies a modal property-grid editor that edits a string value in a template editor dialog
 * titled by the property's display name. For properties marked multi-line, the stored value holds
 * literal backslash-n sequences, which become real line breaks for editing and are turned back
 * when the dialog is accepted.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using Manager.TypeEditors;
using Model.Attributes;

namespace Manager.TypeEditors
{
    class TemplateTypeEditor : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // A null or non-string value is edited as an empty string, and cancelling then returns
            // that empty string.
            var originalText = (value as string) ?? "";
            var dialog = new TemplateEditorPresenter
            {
                Text = originalText
            };

            var descriptor = context?.PropertyDescriptor;
            if (descriptor != null)
            {
                dialog.Title = descriptor.Name;

                var displayNameAttributes = descriptor.Attributes.OfType<DisplayNameAttribute>();
                // The property name is the fallback title, and the last DisplayNameAttribute found
                // replaces it.
                foreach (var displayNameAttribute in displayNameAttributes)
                {
                    dialog.Title = displayNameAttribute.DisplayName;
                }

                if (descriptor.Attributes.Matches(new MultiLineAttribute()))
                {
                    dialog.MultiLine = true;

                    // Un-escape newlines.
                    var paragraphs = originalText.Split(new [] { @"\n" }, StringSplitOptions.None);
                    // A stored value a\nb, written with a literal backslash and n, opens as the
                    // two lines a and b.
                    dialog.Text = string.Join(Environment.NewLine, paragraphs);
                }
            }

            if (dialog.ShowDialog(null) == System.Windows.Forms.DialogResult.OK)
            {
                if (dialog.MultiLine)
                {
                    // Escape newlines.
                    var paragraphs = dialog.Text.Split(new [] { Environment.NewLine }, StringSplitOptions.None);
                    // The two lines a and b are saved again as the single string a\nb.
                    return string.Join(@"\n", paragraphs);
                }

                return dialog.Text;
            }

            return originalText;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
}
