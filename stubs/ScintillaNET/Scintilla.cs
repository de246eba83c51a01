// Stand-in for the ScintillaNET editor control (not served by the package registry): a rich
// text box with the members that Print Distributor's editors use. Styles colour the text that
// StartStyling/SetStyling mark; the events are raised as the user types.
namespace ScintillaNET
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    public enum Lexer
    {
        Container,
        Cpp,
        PowerShell,
        VbScript
    }

    public enum MarginType
    {
        Number,
        Symbol,
        BackColor
    }

    public class Margin
    {
        public int Width { get; set; }
        public MarginType Type { get; set; }
    }

    public class Style
    {
        public const int Max = 256;

        public Color ForeColor { get; set; } = Color.Black;
        public string Font { get; set; }
        public int Size { get; set; }

        public static class PowerShell
        {
            public const int Default = 0, Comment = 1, String = 2, Character = 3, Number = 4, Variable = 5, Operator = 6, Identifier = 7,
                Keyword = 8, Cmdlet = 9, Alias = 10, Function = 11, User1 = 12, CommentStream = 13, HereString = 14, HereCharacter = 15,
                CommentDocKeyword = 16;
        }
    }

    public class StyleCollection : IEnumerable<Style>
    {
        private readonly Style[] _styles = Enumerable.Range(0, Style.Max).Select(i => new Style()).ToArray();

        public Style this[int index] => _styles[index];

        public IEnumerator<Style> GetEnumerator() => ((IEnumerable<Style>)_styles).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MarginCollection
    {
        private readonly Margin[] _margins = { new Margin(), new Margin(), new Margin(), new Margin(), new Margin() };

        public Margin this[int index] => _margins[index];
    }

    public class CharAddedEventArgs : EventArgs
    {
        public CharAddedEventArgs(int ch)
        {
            Char = ch;
        }

        public int Char { get; }
    }

    public class UpdateUIEventArgs : EventArgs
    {
    }

    public class InsertCheckEventArgs : EventArgs
    {
        public InsertCheckEventArgs(int position, string text)
        {
            Position = position;
            Text = text;
        }

        public int Position { get; }
        public string Text { get; set; }
    }

    public class StyleNeededEventArgs : EventArgs
    {
        public StyleNeededEventArgs(int position)
        {
            Position = position;
        }

        public int Position { get; }
    }

    public class Scintilla : RichTextBox
    {
        private int _stylingPosition;
        private bool _styling;

        public Scintilla()
        {
            Multiline = true;
            WordWrap = false;
            DetectUrls = false;
        }

        public event EventHandler<CharAddedEventArgs> CharAdded;
        public event EventHandler<UpdateUIEventArgs> UpdateUI;
        public event EventHandler<InsertCheckEventArgs> InsertCheck;
        public event EventHandler<StyleNeededEventArgs> StyleNeeded;

        public StyleCollection Styles { get; } = new StyleCollection();
        public MarginCollection Margins { get; } = new MarginCollection();
        /// <summary>
        /// Lexer, AutoCIgnoreCase, ExtraAscent and the scroll bar flags are only stored here and
        /// change nothing, unlike ScintillaNET, where they set the lexer, autocompletion matching,
        /// line spacing and scroll bars.
        /// </summary>
        public Lexer Lexer { get; set; }
        public bool AutoCIgnoreCase { get; set; }
        public int ExtraAscent { get; set; }
        public bool HScrollBar { get; set; }
        public bool VScrollBar { get; set; }

        public void StartStyling(int position)
        {
            _stylingPosition = position;
        }

        /// <summary>
        /// Only the style's ForeColor is applied and its Font and Size are ignored, while
        /// ScintillaNET applies the whole style.
        /// </summary>
        public void SetStyling(int length, int style)
        {
            if (_stylingPosition + length > TextLength)
                length = TextLength - _stylingPosition;
            if (length <= 0)
                return;
            var start = SelectionStart;
            var selected = SelectionLength;
            Select(_stylingPosition, length);
            SelectionColor = Styles[style].ForeColor;
            Select(start, selected);
            _stylingPosition += length;
        }

        /// <summary>
        /// InsertCheck runs only for typed keys here; ScintillaNET raises it for every insertion,
        /// pasted or set in code.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (InsertCheck != null && !char.IsControl(e.KeyChar) || e.KeyChar == '\r')
            {
                var text = e.KeyChar == '\r' ? "\n" : e.KeyChar.ToString();
                var check = new InsertCheckEventArgs(SelectionStart, text);
                InsertCheck?.Invoke(this, check);
                if (check.Text != text)
                {
                    SelectedText = check.Text;
                    e.Handled = true;
                }
            }
            base.OnKeyPress(e);
            if (!e.Handled)
                CharAdded?.Invoke(this, new CharAddedEventArgs(e.KeyChar));
        }

        /// <summary>
        /// StyleNeeded is raised on each text change whatever the Lexer, while ScintillaNET raises
        /// it only with Lexer.Container.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (_styling)
                return;
            _styling = true;
            try
            {
                StyleNeeded?.Invoke(this, new StyleNeededEventArgs(TextLength));
                UpdateUI?.Invoke(this, new UpdateUIEventArgs());
            }
            finally
            {
                _styling = false;
            }
        }
    }
}
