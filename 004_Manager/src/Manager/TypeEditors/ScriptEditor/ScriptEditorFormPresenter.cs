/*
 * Wraps a script editing dialog built on a Scintilla control and exposes the chosen language and
 * the script text to callers. The constructor sets fonts and applies the initial lexer. Picking a
 * language in the drop-down updates Language and swaps the lexer and colours. ShowDialog selects
 * Language in the drop-down and disposes the form when the dialog ends, so the Closing handler
 * first copies the editor text to keep Script readable afterwards; the presenter serves a single
 * showing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Model.Actions.Script;
using ScintillaNET;

namespace Manager.TypeEditors.ScriptEditor
{
    class ScriptEditorFormPresenter
    {
        readonly ScriptTypeEditorForm _form;
        string _cachedScript;

        public ScriptLanguage Language { get; set; }

        public string Script
        {
            // Script is read from the copy taken on closing, so it returns null until the dialog
            // has closed once, while assigning it writes straight into the editor.
            get { return _cachedScript; }
            set { _form.script.Text = value; }
        }

        public ScriptEditorFormPresenter()
        {
            _form = new ScriptTypeEditorForm
            {
                langaugeComboBox =
                {
                    DataSource = Enum.GetValues(typeof(ScriptLanguage))
                }
            };

            // Only the form's direct child controls get the message box font; the Scintilla
            // editor's font is set separately.
            foreach (var control in _form.Controls.OfType<Control>())
            {
                control.Font = SystemFonts.MessageBoxFont;
            }

            _form.Closing += OnFormClosing;
            _form.langaugeComboBox.SelectedIndexChanged += OnLanguageChanged;

            InitialiseScintilla(_form.script);
        }

        private void InitialiseScintilla(ScintillaNET.Scintilla scintilla)
        {
            var fontName = "Consolas";
            using var installedFonts = new System.Drawing.Text.InstalledFontCollection();
            // Consolas is used when it is installed, otherwise the generic monospace family.
            var fontFamily =
                installedFonts
                    .Families
                    .FirstOrDefault(f => f.Name == fontName) ?? FontFamily.GenericMonospace;

            scintilla.Font = new Font(fontFamily, 11);

            // Configure the default style
            for (int i = 0; i < Style.Max; ++i)
            {
                // Every style index below Style.Max gets the same font name and size, so text
                // renders in one font whichever style the lexer applies.
                scintilla.Styles[i].Font = scintilla.Font.Name;
                scintilla.Styles[i].Size = (int)scintilla.Font.Size;
            }

            scintilla.Margins[0].Width = 60;
            scintilla.Margins[1].Width = 2;

            // Language still holds its default value here, and SetLexer throws unless that value
            // is one of the three handled languages.
            SetLexer();

            scintilla.Select();
        }

        void OnLanguageChanged(object sender, EventArgs e)
        {
            // The index is cast directly to ScriptLanguage, which matches the Enum.GetValues data
            // source only while the enum values run from zero without gaps.
            Language = (ScriptLanguage)_form.langaugeComboBox.SelectedIndex;
            SetLexer();
        }

        private void SetLexer()
        {
            var scintilla = _form.script;
            switch (Language)
            {
                case ScriptLanguage.PowerShell:
                    SetPowerShellLexer(scintilla);
                    break;
                case ScriptLanguage.VBScript:
                    SetVBScriptLexer(scintilla);
                    break;
                case ScriptLanguage.JScript:
                    SetJScriptLexer(scintilla);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Writing the text back onto itself replaces the document content, so the newly set
            // lexer styles it again.
            _form.script.Text = _form.script.Text;
        }

        void SetJScriptLexer(ScintillaNET.Scintilla scintilla)
        {
            // JScript uses the C++ lexer, but every style is then set to black text.
            _form.script.Lexer = Lexer.Cpp;

            // Styles are reset when the lexer is set, so we reset ours here
            foreach (var style in scintilla.Styles)
            {
                style.ForeColor = Color.Black;
            }
        }

        void SetVBScriptLexer(ScintillaNET.Scintilla scintilla)
        {
            _form.script.Lexer = Lexer.VbScript;

            // Styles are reset when the lexer is set, so we reset ours here
            foreach (var style in scintilla.Styles)
            {
                style.ForeColor = Color.Black;
            }
        }

        void SetPowerShellLexer(ScintillaNET.Scintilla scintilla)
        {
            _form.script.Lexer = Lexer.PowerShell;

            // Each PowerShell lexer style number gets a fixed colour, mostly black, with a few
            // green, blue or dark red.
            scintilla.Styles[10].ForeColor = Color.Black;
            scintilla.Styles[3].ForeColor = Color.Black;
            scintilla.Styles[9].ForeColor = Color.Black;
            scintilla.Styles[1].ForeColor = Color.Green;
            scintilla.Styles[16].ForeColor = Color.Green;
            scintilla.Styles[13].ForeColor = Color.Green;
            scintilla.Styles[0].ForeColor = Color.Black;
            scintilla.Styles[11].ForeColor = Color.Black;
            scintilla.Styles[15].ForeColor = Color.Black;
            scintilla.Styles[14].ForeColor = Color.Black;
            scintilla.Styles[7].ForeColor = Color.Black;
            scintilla.Styles[8].ForeColor = Color.Blue;
            scintilla.Styles[4].ForeColor = Color.Black;
            scintilla.Styles[6].ForeColor = Color.Black;
            scintilla.Styles[2].ForeColor = Color.DarkRed;
            scintilla.Styles[12].ForeColor = Color.Black;
            scintilla.Styles[5].ForeColor = Color.Blue;
        }

        public DialogResult ShowDialog(Form owner)
        {
            // When the index changes, setting it fires OnLanguageChanged, which applies the lexer
            // for Language.
            _form.langaugeComboBox.SelectedIndex = (int)Language;
            // The form is disposed once the dialog returns, so this presenter cannot show it
            // again.
            using (_form)
                return _form.ShowDialog(owner);
        }

        void OnFormClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            // The text is copied here because the form and editor are disposed after ShowDialog
            // returns.
            _cachedScript = _form.script.Text;
        }
    }
}
