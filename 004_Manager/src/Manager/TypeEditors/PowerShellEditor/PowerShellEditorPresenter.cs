/*
 * Hosts a Scintilla control with the PowerShell lexer in an 800x600 modal dialog for editing
 * PowerShell code. Code reads and writes the control's text, ShowDialog reports whether the user
 * confirmed, and Dispose releases the form. The control uses a single monospace font, with colours
 * set per PowerShell token type.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using ScintillaNET;
using DialogForm = Manager.UI.DialogForm;

namespace Manager.TypeEditors.PowerShellEditor
{
    internal class PowerShellEditorPresenter : System.IDisposable
    {
        /// <summary>
        /// The editing control; its text is the Code property.
        /// </summary>
        private readonly Scintilla _scintilla;
        /// <summary>
        /// The dialog that owns the panel with the control; Dispose releases it.
        /// </summary>
        private readonly DialogForm _form;

        /// <summary>
        /// Reads and writes go straight to the control's text, with no copy kept.
        /// </summary>
        public string Code
        {
            get => _scintilla.Text;
            set => _scintilla.Text = value;
        }

        /// <summary>
        /// Builds the control and panel at the same size, so the control fills the dialog with a
        /// small border.
        /// </summary>
        public PowerShellEditorPresenter()
        {
            var size = new Size(800, 600);
            _scintilla = CreateScintilla(size);
            var panel = new System.Windows.Forms.Panel { ClientSize = size, Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right, Controls = { _scintilla } };
            _form = new DialogForm(panel) { Text = "PowerShell Script" };
        }

        /// <summary>
        /// True only when the dialog closes with OK.
        /// </summary>
        public bool ShowDialog(System.Windows.Forms.Form owner)
        {
            return _form.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK;
        }

        public void Dispose() => _form.Dispose();

        private Scintilla CreateScintilla(Size size)
        {
            const string fontName = "Consolas";

            using InstalledFontCollection ifc = new InstalledFontCollection();
            // Uses Consolas if it is installed; otherwise falls back to the generic monospace
            // family.
            var font = ifc.Families.FirstOrDefault(f => f.Name == fontName) ?? FontFamily.GenericMonospace;

            // The control is inset 6 pixels on each side, so an 800x600 area gives a 788x588
            // control.
            var scintilla = new Scintilla
            {
                Location = new Point(6, 6),
                Size = new Size(size.Width - 12, size.Height - 12),
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                Font = new Font(font, 11.0F),
                Lexer = Lexer.PowerShell
            };

            // Styles 0 to 254 all get the control's font name and size, so every token type
            // renders in the same font. The size 11.0 becomes 11.
            for (var i = 0; i < 255; i++)
            {
                scintilla.Styles[i].Font = scintilla.Font.Name;
                scintilla.Styles[i].Size = (int)scintilla.Font.Size;
            }

            // Margin 0 is 60 pixels wide; margin 1 is narrowed to 2 pixels.
            scintilla.Margins[0].Width = 60;
            scintilla.Margins[1].Width = 2;

            // Comments are green, keywords and variables blue, strings dark red, and every other
            // token type is black.
            scintilla.Styles[Style.PowerShell.Alias].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.Character].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.Cmdlet].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.Comment].ForeColor = Color.Green;
            scintilla.Styles[Style.PowerShell.CommentDocKeyword].ForeColor = Color.Green;
            scintilla.Styles[Style.PowerShell.CommentStream].ForeColor = Color.Green;

            scintilla.Styles[Style.PowerShell.Default].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.Function].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.HereCharacter].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.HereString].ForeColor = Color.Black;

            scintilla.Styles[Style.PowerShell.Identifier].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.Keyword].ForeColor = Color.Blue;
            scintilla.Styles[Style.PowerShell.Number].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.Operator].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.String].ForeColor = Color.DarkRed;
            scintilla.Styles[Style.PowerShell.User1].ForeColor = Color.Black;
            scintilla.Styles[Style.PowerShell.Variable].ForeColor = Color.Blue;

            return scintilla;
        }
    }
}
