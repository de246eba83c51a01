using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Manager.UI
{
    public static class PropertyGridExtensions
    {
        public static void SetHelpHeight(this PropertyGrid grid, int height)
        {
            var webBrowser = grid.GetDocComment();

            var wbType = webBrowser.GetType();
            if (wbType.BaseType == null)
            {
                return;
            }

            var userSized = wbType.BaseType.GetField("userSized", BindingFlags.Instance | BindingFlags.NonPublic);

            userSized?.SetValue(webBrowser, true);
            var linesProperty = wbType.GetProperty("Lines");
            if (linesProperty == null)
            {
                return;
            }

            linesProperty.SetValue(webBrowser, height, null);
            grid.HelpVisible = true;
        }

        public static Control GetDocComment(this PropertyGrid grid)
        {
            var controlsProperty = grid.GetType().GetProperty("Controls");
            if (controlsProperty == null)
            {
                return null;
            }

            var controls = grid.Controls;
            return controls.Cast<Control>().Select(control => control)
                .FirstOrDefault(control => control.GetType().Name == "DocComment");
        }
    }
}
