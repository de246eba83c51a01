/*
 * Provides a modal property-grid editor that lets the user pick one existing file and returns its
 * full path. The dialog starts in the folder of the current value, or at the system drive root
 * when there is none. When the grid supplies a property descriptor, the first
 * PathDescriptionAttribute sets the dialog title and the first PathFilterAttribute sets the file
 * filter.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Model.Attributes;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace Manager.TypeEditors
{
    public class FileTypeEditor : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The value must be a string or null; any other type makes this cast throw.
            var path = (string) value;
            // For a blank path, the start folder is the root of the system directory, so
            // "C:\Windows\system32" becomes "C:\".
            using var dialog = new OpenFileDialog
            {
                Multiselect = false,
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = "exe",
                FileName = Path.GetFileName(path),
                InitialDirectory = string.IsNullOrWhiteSpace(path)
                    ? Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar)
                    : Path.GetDirectoryName(path)
            };
            // Context or its descriptor can be null when the editor is used outside a property
            // grid; the dialog then keeps its defaults.
            if (context?.PropertyDescriptor != null)
            {
                var attributes = context.PropertyDescriptor.Attributes;
                foreach (var item in attributes.OfType<PathDescriptionAttribute>())
                {
                    dialog.Title = item.Description;
                    // Breaking after the first match means only one description attribute is used.
                    break;
                }
                foreach (var item in attributes.OfType<PathFilterAttribute>())
                {
                    dialog.Filter = item.Filter;
                    break;
                }
            }
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                return dialog.FileName;
            }
            // On cancel the original value is kept, and null is turned into an empty string.
            return value ?? "";
        }

        /// <summary>
        /// Modal makes the grid show a "..." button that calls EditValue.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
}
