/*
 * A rich text box that works as a log target. Messages from any thread are moved to the UI thread
 * and appended on new lines, and they are shown in red when they contain "[Error]". The oldest
 * lines are dropped once the line count passes 1000. A context menu clears the window or copies
 * its text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Manager.UI
{
    public sealed class LogRichTextBox : RichTextBox, Model.Logging.ILogTarget
    {
        readonly int _maximumEntries = 1000;
        public CancellationToken CancellationToken { get; set; }

        public LogRichTextBox()
        {
            this.Font = SystemFonts.MessageBoxFont;
            this.Multiline = true;
            this.ContextMenu = CreateContextMenu();
            this.LinkClicked += (sender, args) =>
            {
                // Link texts beginning with \\. are not opened.
                if (!args.LinkText.StartsWith(@"\\.")) Process.Start(args.LinkText);
            };
        }

        private ContextMenu CreateContextMenu()
        {
            var item1 = new MenuItem("&Clear log window");
            item1.Click += ClearLogWindow;
            var item2 = new MenuItem("&Copy log");
            item2.Click += CopyLogToClipboard;
            return new ContextMenu(new[] { item1, item2 });
        }

        void ClearLogWindow(object sender, EventArgs args)
        {
            this.Clear();
        }

        void CopyLogToClipboard(object sender, EventArgs args)
        {
            Clipboard.SetDataObject(this.Text);
        }

        public void LogMessage(string message)
        {
            if (this.InvokeRequired)
            {
                // Re-enters LogMessage on the UI thread and returns, since the control may only be
                // touched there.
                this.BeginInvoke( (Action<string>)LogMessage, message);
                return;
            }
            
            while (LineCount() > _maximumEntries) RemoveFirstLine();

            if (this.Text.Length > 0) this.AppendText(Environment.NewLine);

            // Setting the colour before AppendText makes the appended text red; it is reset to
            // ForeColor after the caret is moved to the end.
            if (message.Contains("[Error]")) SelectionColor = Color.Red;
            
            this.AppendText(message);

            this.SelectionStart = this.Text.Length;
            this.ScrollToCaret();
            this.SelectionColor = this.ForeColor;
        }

        void RemoveFirstLine()
        {
            this.SelectionStart = 0;
            // The +1 also removes the newline that ends the first line.
            this.SelectionLength = this.Lines[0].Length + 1;
            this.SelectedText = string.Empty;
        }

        int LineCount()
        {
            // Blank lines are not counted: "a\n\nb" counts as 2.
            return this.Text.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Length;
        }
    }
}
