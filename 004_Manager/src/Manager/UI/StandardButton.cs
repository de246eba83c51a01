/*
 * Button preset with caller-supplied text, a fixed 75×23 size and the system message-box font.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Manager.UI
{
    public sealed class StandardButton : Button
    {
        public StandardButton(string text)
        {
            Text = text;
            Size = new Size(75, 23);
            Font = SystemFonts.MessageBoxFont;
        }
    }
}
