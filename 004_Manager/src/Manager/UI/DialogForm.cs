/*
 * Hosts a caller-supplied control in a dialog, with a sunken separator line and a right-aligned
 * OK/Cancel button row beneath it. The client area is computed from the control's own size, so the
 * control should already have its intended width and height when passed in.
 */
using System.Windows.Forms;

namespace Manager.UI
{
    internal sealed class DialogForm : Form
    {
        public DialogForm(Control control)
        {
            SuspendLayout();
            this.StartPosition = FormStartPosition.CenterParent;
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ControlBox = false;
            int ButtonPanelHeight = 46;
            // Skipping validation lets the user cancel even while the hosted control holds invalid
            // input.
            var CancelButton = new StandardButton("Cancel") { CausesValidation = false, TabIndex = 255 };
            var OKButton = new StandardButton("OK") { TabIndex = 254, DialogResult = DialogResult.OK };
            CancelButton.Margin = new System.Windows.Forms.Padding(0, 11, 6, 11);
            OKButton.Margin = new System.Windows.Forms.Padding(0, 11, 6, 11);
            // Bottom anchoring keeps the separator and the button row pinned to the lower edge
            // when the sizable dialog is resized.
            var sep = new Label() { BorderStyle = BorderStyle.Fixed3D, AutoSize = false, Size = new System.Drawing.Size(control.Width, 2), Location = new System.Drawing.Point(0, control.Height), TabStop = false, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            var panel = new FlowLayoutPanel() { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Location = new System.Drawing.Point(0, control.Height + sep.Height), Size = new System.Drawing.Size(control.Width, ButtonPanelHeight), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            // For example, a 300x200 control gives a 300x248 client area: 200 for the control, 2
            // for the separator and 46 for the button row.
            this.ClientSize = new System.Drawing.Size(control.Width, control.Height + panel.Height + sep.Height);
            // The row flows right to left, so Cancel, added first, sits at the far right with OK
            // to its left.
            panel.Controls.Add(CancelButton);
            panel.Controls.Add(OKButton);
            this.Controls.Add(control);
            this.Controls.Add(sep);
            this.Controls.Add(panel);
            this.AcceptButton = OKButton;
            this.CancelButton = CancelButton;
            ResumeLayout();
        }
    }
}
