/*
 * Builds a four-item context menu for a tree node kept in Tag, with each item enabled by the
 * node's IsAddNode, CanDelete or CanPaste check. Each item's click is forwarded to a public
 * handler field that the owner assigns after construction.
 */
using System;
using System.Windows.Forms;

namespace Manager.UI
{
    public class TreeContextMenu : ContextMenu
    {
        public EventHandler OnCopyClick;
        public EventHandler OnCutClick;
        public EventHandler OnPasteClick;
        public EventHandler OnDeleteClick;

        public TreeContextMenu(TreeNode node)
        {
            Tag = node;

            var copy = new MenuItem
            {
                Text  = "Copy",
                Index = 1,
                Enabled = !node.IsAddNode()
            };
            // The lambda reads the field when clicked, so a handler assigned after construction
            // still takes effect.
            copy.Click += (sender, args) => OnCopyClick(sender, args);
            var cut = new MenuItem
            {
                Text  = "Cut",
                Index = 0,
                Enabled = node.CanDelete()
            };
            cut.Click += (sender, args) => OnCutClick(sender, args);
            var paste = new MenuItem
            {
                Text  = "Paste",
                Index = 2,
                Enabled = node.CanPaste()
            };
            paste.Click += (sender, args) => OnPasteClick(sender, args);
            var delete = new MenuItem
            {
                Text  = "Delete",
                Index = 3,
                Enabled = node.CanDelete()
            };
            delete.Click += (sender, args) => OnDeleteClick(sender, args);
            // Items are added in Cut, Copy, Paste, Delete order, matching the Index values set
            // above.
            MenuItems.AddRange(new[] { cut, copy, paste, delete });
        }
    }
}
