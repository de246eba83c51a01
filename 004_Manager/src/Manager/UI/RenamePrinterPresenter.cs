/*
 * Shows a modal "Rename Printer" dialog whose one text box starts with the current printer name,
 * and checks the entry when the box is validated. A blank name, a name containing a backslash or
 * comma, or a name already used by another printer from CachingLocalPrintServer.GetPrinters
 * (compared case-insensitively) cancels validation and shows an error icon. Typing clears the
 * icon. Callers construct the presenter, call ShowDialog, and read PrinterName when it returns
 * true.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Model;

namespace Manager.UI
{
    internal class RenamePrinterPresenter
    {
        private DialogForm _form;
        private readonly ErrorProvider _errorProvider = new ErrorProvider();
        private TextBox _textBox;
        private readonly string _originalPrinterName;

        public RenamePrinterPresenter(string originalPrinterName)
        {
            // CreateForm must run first because it creates the text box that the next line fills.
            CreateForm();
            _textBox.Text = originalPrinterName;
            // Kept so the duplicate check skips the printer's own name; renaming "Office" to
            // "office" passes.
            _originalPrinterName = originalPrinterName;
        }

        /// <summary>
        /// Returns the text untrimmed; only the duplicate check trims.
        /// </summary>
        public string PrinterName => _textBox.Text;

        public bool ShowDialog(IWin32Window owner)
        {
            return _form.ShowDialog(owner) == DialogResult.OK;
        }

        private void CreateForm()
        {
            // The text box width of 400 - 22 = 378 leaves an 11-pixel margin on each side.
            var panel = new Panel { Size = new System.Drawing.Size(400, 67), Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right };
            var label = new Label { Text = "Printer Name:", Location = new System.Drawing.Point(11, 11), Font = System.Drawing.SystemFonts.MessageBoxFont, Height = 15 };
            _textBox = new TextBox
            {
                Top = label.Bottom + 2,
                Left = 11,
                TabIndex = 0,
                Width = panel.Width - 22,
                Font = System.Drawing.SystemFonts.MessageBoxFont,
                Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)
            };

            panel.Controls.Add(_textBox);
            panel.Controls.Add(label);
            _form = new DialogForm(panel) { Text = "Rename Printer" };

            _textBox.Validating += OnValidating;
            _textBox.TextChanged += OnTextChanged;
        }

        private void OnTextChanged(object sender, System.EventArgs e)
        {
            _errorProvider.Clear();
        }

        private void OnValidating(object sender, CancelEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PrinterName))
            {
                e.Cancel = true;
                _errorProvider.SetError(_textBox, "The printer name field cannot be empty.");
            }

            // This runs even after the blank check fails, and SetError replaces the message, so
            // the last failing check's message is shown.
            if (PrinterName.Contains('\\') || PrinterName.Contains(','))
            {
                e.Cancel = true;
                _errorProvider.SetError(_textBox, "A printer name cannot contain the characters '\\' or ','.");
            }

            string[] printerList = CachingLocalPrintServer.GetPrinters().Select(printer => printer.pPrinterName.ToLowerInvariant()).Except(new[] { _originalPrinterName.ToLowerInvariant() }).ToArray();
            if (printerList.Any(pn => pn == PrinterName.Trim().ToLowerInvariant()))
            {
                e.Cancel = true;
                _errorProvider.SetError(_textBox, "That printer name is already in use.");
            }
        }
    }
}
