/*
 * Lays out the virtual-printer editor in code, with no behaviour of its own. A toolbar of editing
 * buttons sits above a split, with the tree on the left and the property grid on the right. A
 * bottom strip holds the red message label and OK and Cancel. The controls are public readonly
 * fields so that a presenter such as ConfigurationPresenter can wire their events and fill them.
 */
using System.Drawing;
using System.Windows.Forms;
using Manager.Properties;

namespace Manager.UI
{
    /// <summary>
    /// The editor of a virtual printer's action tree: the tree, the selected object's properties,
    /// the editing toolbar and the messages of a failed validation.
    /// </summary>
    public class ConfigurationForm : Form
    {
        /// <summary>
        /// AllowDrop lets the tree take drag-and-drop moves. With HideSelection off, the selected
        /// node stays highlighted while focus is in the property grid or the toolbar.
        /// </summary>
        public readonly TreeView treeView = new TreeView { Dock = DockStyle.Fill, HideSelection = false, AllowDrop = true };
        public readonly PropertyGrid propertyGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
        public readonly ToolStripButton cutButton = new ToolStripButton("Cut", Resources.cut16);
        public readonly ToolStripButton copyButton = new ToolStripButton("Copy", Resources.copy16);
        public readonly ToolStripButton pasteButton = new ToolStripButton("Paste", Resources.paste16);
        public readonly ToolStripButton deleteButton = new ToolStripButton("Delete", Resources.deleteobject16);
        public readonly ToolStripButton topButton = new ToolStripButton("Top", Resources.top16);
        public readonly ToolStripButton upButton = new ToolStripButton("Up", Resources.up16);
        public readonly ToolStripButton downButton = new ToolStripButton("Down", Resources.down16);
        public readonly ToolStripButton bottomButton = new ToolStripButton("Bottom", Resources.bottom16);
        public readonly ToolStripButton undoButton = new ToolStripButton("Undo", Resources.undo16);
        public readonly ToolStripButton redoButton = new ToolStripButton("Redo", Resources.redo16);
        /// <summary>
        /// The label spans x 12 to 672, which ends left of the OK button at x 692 (860 - 168). Its
        /// left and right anchors let it widen along with the form.
        /// </summary>
        public readonly Label messages = new Label { Location = new Point(12, 4), Size = new Size(660, 40), ForeColor = Color.Red, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
        /// <summary>
        /// Clicking a button whose DialogResult is set closes the modal form with that result; the
        /// presenter's FormClosing handler can still keep the form open.
        /// </summary>
        public readonly Button okButton = new StandardButton("OK") { DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        public readonly Button cancelButton = new StandardButton("Cancel") { DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Top };

        public ConfigurationForm()
        {
            Text = "Virtual Printer";
            ClientSize = new Size(860, 560);
            StartPosition = FormStartPosition.CenterParent;
            var toolStrip = new ToolStrip { Dock = DockStyle.Top };
            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                cutButton, copyButton, pasteButton, deleteButton, new ToolStripSeparator(), topButton, upButton, downButton, bottomButton,
                new ToolStripSeparator(), undoButton, redoButton
            });
            // Size is set before SplitterDistance so that 480 fits inside the container's width
            // when it is assigned. The tree gets the first 480 of 860 pixels.
            var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(860, 489), SplitterDistance = 480 };
            split.Panel1.Controls.Add(treeView);
            split.Panel2.Controls.Add(propertyGrid);
            var bottom = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 46) };
            // Positions are taken from the right edge, 860 - 168 = 692 and 860 - 87 = 773, and the
            // Right anchors keep that gap when the form is resized.
            okButton.Location = new Point(ClientSize.Width - 168, 12);
            cancelButton.Location = new Point(ClientSize.Width - 87, 12);
            bottom.Controls.AddRange(new Control[] { okButton, cancelButton, messages });
            // Docking runs from the last control in the collection to the first: the bottom panel
            // and toolbar take their edges first, then the Fill split, at index 0, takes the space
            // that is left.
            Controls.AddRange(new Control[] { split, toolStrip, bottom });
            // Enter presses OK and Esc presses Cancel anywhere on the form, except in a control
            // that claims the key.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }
    }
}
