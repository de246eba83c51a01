/*
 * Runs the template editor dialog. It styles the Scintilla box with a container lexer driven by
 * Tokeniser tokens. After every UI update it merges the template against a fixed set of sample
 * print-job values to show a live preview. The typed template is copied into a cache when the form
 * closes, and Text returns that cache. ShowDialog disposes the form, so each presenter can be
 * shown only once.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using Model;
using Model.Attributes;
using Model.Queues;
using ScintillaNET;

namespace Manager.TypeEditors
{
    internal class TemplateEditorPresenter
    {
        /// <summary>
        /// Created in the constructor and disposed when ShowDialog returns.
        /// </summary>
        private readonly TemplateEditor _templateEditorForm;
        private bool _multiLine;

        /// <summary>
        /// Setting writes to the editor, but getting returns the cache, which stays null until the
        /// form has closed at least once.
        /// </summary>
        public string Text
        {
            get { return _cachedString; }
            set { _templateEditorForm.templateTextBox.Text = value; }
        }

        public string Title { set { _templateEditorForm.Text = value; } }

        /// <summary>
        /// Besides storing the flag, setting it resizes the form and controls whether pasted
        /// newlines are escaped.
        /// </summary>
        public bool MultiLine
        {
            get { return _multiLine; }
            set
            {
                _multiLine = value;
                UpdateHeight(value);
            }
        }

        private string _cachedString;

        /// <summary>
        /// Sets the standard message-box font on the top-level controls, then uses Consolas 11 (or
        /// the generic monospace family) for both the editor and the preview.
        /// </summary>
        public TemplateEditorPresenter()
        {
            _templateEditorForm = new TemplateEditor();
            _templateEditorForm.FormClosing += _templateEditorForm_FormClosing;

            foreach (var control in _templateEditorForm.Controls.OfType<Control>())
            {
                control.Font = SystemFonts.MessageBoxFont;
            }
            using var installedFonts = new InstalledFontCollection();
            var font = new Font(installedFonts.Families.FirstOrDefault(f => f.Name == "Consolas") ?? FontFamily.GenericMonospace, 11);
            _templateEditorForm.resultTextBox.Font = font;
            InitialiseScintilla(font);
        }

        private void InitialiseScintilla(Font font)
        {
            var scintilla = _templateEditorForm.templateTextBox;
            scintilla.CharAdded += Scintilla_OnCharAdded;
            scintilla.UpdateUI += (sender, args) => UpdateResult();

            // Margin 0 is hidden, and margin 1 becomes a 2-pixel background strip as padding.
            scintilla.Margins[0].Width = 0;
            // Applies the font to styles 0 to 254 so every token style shares the same face and
            // size.
            for (int i = 0; i < 255; i++)
            {
                scintilla.Styles[i].Font = font.Name;
                scintilla.Styles[i].Size = (int) font.SizeInPoints;
            }

            scintilla.Margins[1].Width = 2;
            scintilla.Margins[1].Type = MarginType.BackColor;
            // In single-line mode, inserted line breaks become a literal backslash-n, so the
            // template stays on one line.
            scintilla.InsertCheck += (sender, args) =>
            {
                if (!MultiLine)
                {
                    // CRLF must be replaced first; otherwise its LF would be escaped alone and a
                    // stray CR would remain.
                    args.Text = args.Text.Replace("\r\n", "\\n");
                    args.Text = args.Text.Replace("\n", "\\n");
                }
            };

            // The container lexer makes Scintilla raise StyleNeeded so this class can do the
            // colouring.
            scintilla.Lexer = Lexer.Container;
            scintilla.StyleNeeded += TemplateTextBox_StyleNeeded;

            // The style index equals the TokenType value, so every token type defaults to blue
            // before the specific overrides below.
            for (var i = 0; i < Enum.GetNames(typeof (TokenType)).Length; i++)
            {
                scintilla.Styles[i].ForeColor = Color.Blue;
            }
            scintilla.Styles[0].ForeColor = Color.Black;
            scintilla.Styles[7].ForeColor = Color.DarkOrchid;
            scintilla.Styles[8].ForeColor = Color.DarkOrchid;
            scintilla.Styles[23].ForeColor = Color.Green;
            scintilla.Select();
        }

        private void Scintilla_OnCharAdded(object sender, CharAddedEventArgs charAddedEventArgs)
        {
        }

        /// <summary>
        /// Rebuilds the sample context on every call, so the preview always reflects the current
        /// text.
        /// </summary>
        private void UpdateResult()
        {
            // Most values are set under both a long name and a short alias, so templates can use
            // either form.
            var context = new Context(null);
            context.SetValue("SerialNumber", 1234);
            context.SetValue("SN", 1234);
            context.SetValue("Size", 1024*1024);
            context.SetValue("SI", 1024*1024);
            context.SetValue("Priority", 100);
            context.SetValue("PR", 100);
            context.SetValue("TotalPages", 1);
            context.SetValue("TP", 1);
            context.SetValue("Copies", 1);
            context.SetValue("PaperSource", 12);
            context.SetValue("ID", 123);
            context.SetValue("DriverName", "HP LaserJet 100000 EPSPCLXPHD");
            context.SetValue("DR", "HP LaserJet 100000 EPSPCLXPHD");
            context.SetValue("DataType", "RAW");
            context.SetValue("DT", "RAW");
            context.SetValue("NotifyName", Environment.UserName);
            context.SetValue("NN", Environment.UserName);
            context.SetValue("DocumentName", "My updated CV");
            context.SetValue("DN", "My updated CV");
            context.SetValue("UserName", Environment.UserName);
            context.SetValue("UN", Environment.UserName);
            context.SetValue("MachineName", Environment.MachineName);
            context.SetValue("MN", Environment.MachineName);
            context.SetValue("PrinterName", "Departmental Colour Printer");
            context.SetValue("PN", "Departmental Colour Printer");
            context.SetValue("PrintFilePath", @"C:\Archive\1.prn");
            context.SetValue("PF", @"C:\Archive\1.prn");
            context.SetValue("PortName", "PORTPROMPT:");
            context.SetValue("LastPrinter", "HP POOL PRINTER 1");
            context.SetValue("LP", "HP POOL PRINTER 1");
            context.SetValue("Orientation", 1);
            context.SetValue("PaperWidth", 2200);
            context.SetValue("PaperLength", 2900);
            context.SetValue("PaperSize", 4);
            context.SetValue("Color", true);
            context.SetValue("Duplex", true);
            Jobs.SetPrintDate(context, DateTime.Now);
            context.SetValue("now", DateTime.Now);
            // Merge failures are shown in red in the preview instead of being thrown.
            try
            {
                _templateEditorForm.resultTextBox.Text = Template.Merge(context,
                   _templateEditorForm.templateTextBox.Text);
                _templateEditorForm.resultTextBox.ForeColor = Color.Black;
            }
            catch (Exception ex)
            {
                _templateEditorForm.resultTextBox.Text = "Error in template: " + ex.Message;
                _templateEditorForm.resultTextBox.ForeColor = Color.Red;
            }
        }

        private void _templateEditorForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Caching here lets Text stay readable after ShowDialog has disposed the form.
            _cachedString = _templateEditorForm.templateTextBox.Text;
        }

        /// <summary>
        /// Re-tokenises the whole text and styles each token that starts at or before the requested
        /// position.
        /// </summary>
        private void TemplateTextBox_StyleNeeded(object sender, StyleNeededEventArgs e)
        {
            var scintilla = _templateEditorForm.templateTextBox;
            var endPos = e.Position;
            var text = scintilla.Text;
            // A tokeniser exception leaves the earlier styling in place, which is why the catch is
            // empty.
            try
            {
                foreach (var item in Tokeniser.GetTokens(text, true).TakeWhile(token => token.Position <= endPos))
                {
                    scintilla.StartStyling(item.Position);
                    scintilla.SetStyling(item.Length, (int) item.TokenType);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The using block disposes the form after it closes, so a second call would act on a
        /// disposed form.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner)
        {
            using (_templateEditorForm)
                return _templateEditorForm.ShowDialog(owner);
        }

        /// <summary>
        /// The height is 180 pixels for a single line or 380 for multiline, and the width is kept.
        /// </summary>
        private void UpdateHeight(bool multiline)
        {
            var height = 180;
            if (multiline)
            {
                height += 200;
            }
            _templateEditorForm.Size = new Size(_templateEditorForm.Size.Width, height);
        }
    }
}
