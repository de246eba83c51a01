/*
 * Resizes the description pane at the bottom of a PropertyGrid through reflection. GetDocComment
 * finds the child control whose type name is DocComment. SetHelpHeight then sets the private
 * userSized field on that control's base type and its Lines property to the requested height, and
 * makes the help pane visible. It stops quietly when the base type or the Lines property cannot be
 * found.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Manager.UI
{
    public static class PropertyGridExtensions
    {
        public static void SetHelpHeight(this PropertyGrid grid, int height)
        {
            var docComment = grid.GetDocComment();

            var docCommentType = docComment.GetType();
            if (docCommentType.BaseType == null)
            {
                return;
            }

            var userSized = docCommentType.BaseType.GetField("userSized", BindingFlags.Instance | BindingFlags.NonPublic);

            userSized?.SetValue(docComment, true);
            var linesProperty = docCommentType.GetProperty("Lines");
            if (linesProperty == null)
            {
                return;
            }

            linesProperty.SetValue(docComment, height, null);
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
            return controls.Cast<Control>()
                .FirstOrDefault(control => control.GetType().Name == "DocComment");
        }
    }
}
