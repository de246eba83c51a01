/*
 * Defines the layout of the template editor dialog. A Scintilla box for the template sits above a
 * read-only box that shows the merged result. OK and Cancel are the form's accept and cancel
 * buttons, so each one closes the dialog with its own DialogResult. The form has no behaviour of
 * its own; TemplateEditorPresenter drives it through the public fields.
 */
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ScintillaNET;

namespace Manager.TypeEditors
{
    public sealed class TemplateEditor : Form
    {
        public TemplateEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Public so the presenter can write the merged output into it.
        /// </summary>
        public TextBox resultTextBox;

        /// <summary>
        /// Public so the presenter can read the template, attach events and set styles.
        /// </summary>
        public Scintilla templateTextBox;

        public Button okButton;
        private IContainer components;
        private TableLayoutPanel tableLayoutPanel;
        private Label label1;
        private Label resultLabel;
        private ToolStripMenuItem filenamewithoutextension;
        private ToolStripMenuItem extension;
        private ToolStripMenuItem directory;
        private ToolStripMenuItem dateformat;
        private ToolStripMenuItem modified;
        private ToolStripMenuItem created;
        private ToolStripMenuItem fileName;
        private ToolStripMenuItem browseForFileToolStripMenuItem;
        private ToolStripMenuItem browseForFolderToolStripMenuItem;
        private System.Windows.Forms.Timer applyTemplateTimer;
        private ToolStripMenuItem upper;
        private Button cancelButton;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem menuVariable;
        private ToolStripMenuItem now;
        private ToolStripMenuItem utcnow;
        private ToolStripMenuItem path;
        private ToolStripMenuItem temp;
        private ToolStripMenuItem base_path;
        private ToolStripMenuItem relative_path;
        private ToolStripMenuItem attributesToolStripMenuItem;
        private ToolStripMenuItem filterMenu;
        private ToolStripMenuItem trim;
        private ToolStripMenuItem lower;

        /// <summary>
        /// Disposes the components container, which owns the timer and the context menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout and layout is suspended while children are added, then resumed once at the end,
        /// so sizes are computed only once.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.resultTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.resultLabel = new System.Windows.Forms.Label();
            this.templateTextBox = new ScintillaNET.Scintilla();
            this.filenamewithoutextension = new System.Windows.Forms.ToolStripMenuItem();
            this.extension = new System.Windows.Forms.ToolStripMenuItem();
            this.directory = new System.Windows.Forms.ToolStripMenuItem();
            this.dateformat = new System.Windows.Forms.ToolStripMenuItem();
            this.modified = new System.Windows.Forms.ToolStripMenuItem();
            this.created = new System.Windows.Forms.ToolStripMenuItem();
            this.fileName = new System.Windows.Forms.ToolStripMenuItem();
            this.browseForFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.browseForFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.applyTemplateTimer = new System.Windows.Forms.Timer(this.components);
            this.upper = new System.Windows.Forms.ToolStripMenuItem();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuVariable = new System.Windows.Forms.ToolStripMenuItem();
            this.now = new System.Windows.Forms.ToolStripMenuItem();
            this.utcnow = new System.Windows.Forms.ToolStripMenuItem();
            this.path = new System.Windows.Forms.ToolStripMenuItem();
            this.temp = new System.Windows.Forms.ToolStripMenuItem();
            this.base_path = new System.Windows.Forms.ToolStripMenuItem();
            this.relative_path = new System.Windows.Forms.ToolStripMenuItem();
            this.attributesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.filterMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.trim = new System.Windows.Forms.ToolStripMenuItem();
            this.lower = new System.Windows.Forms.ToolStripMenuItem();
            this.tableLayoutPanel.SuspendLayout();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // tableLayoutPanel
            this.tableLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanel.ColumnCount = 1;
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel.Controls.Add(this.resultTextBox, 0, 3);
            this.tableLayoutPanel.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.resultLabel, 0, 2);
            this.tableLayoutPanel.Controls.Add(this.templateTextBox, 0, 1);
            this.tableLayoutPanel.Location = new System.Drawing.Point(12, 12);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 4;
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 16F));
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 16F));
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.Size = new System.Drawing.Size(583, 101);
            this.tableLayoutPanel.TabIndex = 14;
            // resultTextBox
            this.resultTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.resultTextBox.Location = new System.Drawing.Point(3, 69);
            this.resultTextBox.Multiline = true;
            this.resultTextBox.Name = "resultTextBox";
            this.resultTextBox.ReadOnly = true;
            this.resultTextBox.Size = new System.Drawing.Size(577, 29);
            this.resultTextBox.TabIndex = 3;
            this.resultTextBox.TabStop = false;
            // label1
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(54, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Template:";
            // resultLabel
            this.resultLabel.AutoSize = true;
            this.resultLabel.Location = new System.Drawing.Point(3, 50);
            this.resultLabel.Name = "resultLabel";
            this.resultLabel.Size = new System.Drawing.Size(40, 13);
            this.resultLabel.TabIndex = 2;
            this.resultLabel.Text = "Result:";
            // templateTextBox
            this.templateTextBox.AutoCIgnoreCase = true;
            this.templateTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.templateTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.templateTextBox.ExtraAscent = 3;
            this.templateTextBox.HScrollBar = false;
            this.templateTextBox.Location = new System.Drawing.Point(3, 19);
            this.templateTextBox.Name = "templateTextBox";
            this.templateTextBox.Size = new System.Drawing.Size(577, 28);
            this.templateTextBox.TabIndex = 1;
            this.templateTextBox.VScrollBar = false;
            // filenamewithoutextension
            this.filenamewithoutextension.Name = "filenamewithoutextension";
            this.filenamewithoutextension.Size = new System.Drawing.Size(223, 22);
            this.filenamewithoutextension.Text = "File name without extension";
            this.filenamewithoutextension.ToolTipText = "Extracts a file name without extension from a path.";
            // extension
            this.extension.Name = "extension";
            this.extension.Size = new System.Drawing.Size(223, 22);
            this.extension.Text = "File extension";
            this.extension.ToolTipText = "Extracts a file extension from a path.";
            // directory
            this.directory.Name = "directory";
            this.directory.Size = new System.Drawing.Size(223, 22);
            this.directory.Text = "Directory";
            this.directory.ToolTipText = "Extract the directory from a path.";
            // dateformat
            this.dateformat.Name = "dateformat";
            this.dateformat.Size = new System.Drawing.Size(223, 22);
            this.dateformat.Text = "Date formatter";
            this.dateformat.ToolTipText = "Format a date time variable into text.";
            // modified
            this.modified.Name = "modified";
            this.modified.Size = new System.Drawing.Size(223, 22);
            this.modified.Text = "File modified date";
            this.modified.ToolTipText = "Get the last modified date from a file.";
            // created
            this.created.Name = "created";
            this.created.Size = new System.Drawing.Size(223, 22);
            this.created.Text = "File created date";
            this.created.ToolTipText = "Get the created date from a file.";
            // fileName
            this.fileName.Name = "fileName";
            this.fileName.Size = new System.Drawing.Size(223, 22);
            this.fileName.Text = "File name";
            this.fileName.ToolTipText = "Extracts the file name from a path.";
            // browseForFileToolStripMenuItem
            this.browseForFileToolStripMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.browseForFileToolStripMenuItem.Name = "browseForFileToolStripMenuItem";
            this.browseForFileToolStripMenuItem.Size = new System.Drawing.Size(176, 22);
            this.browseForFileToolStripMenuItem.Text = "Browse for file ...";
            this.browseForFileToolStripMenuItem.ToolTipText = "Replace text with the path to a file.";
            // browseForFolderToolStripMenuItem
            this.browseForFolderToolStripMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.browseForFolderToolStripMenuItem.Name = "browseForFolderToolStripMenuItem";
            this.browseForFolderToolStripMenuItem.Size = new System.Drawing.Size(176, 22);
            this.browseForFolderToolStripMenuItem.Text = "Browse for folder ...";
            this.browseForFolderToolStripMenuItem.ToolTipText = "Replace text with the path to a folder.";
            // applyTemplateTimer
            this.applyTemplateTimer.Interval = 1000;
            // upper
            this.upper.Name = "upper";
            this.upper.Size = new System.Drawing.Size(223, 22);
            this.upper.Text = "To upper case";
            // okButton
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(439, 119);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 4;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // cancelButton
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(520, 119);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // contextMenuStrip
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuVariable,
            this.filterMenu,
            this.browseForFileToolStripMenuItem,
            this.browseForFolderToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(177, 92);
            // menuVariable
            this.menuVariable.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.menuVariable.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.now,
            this.utcnow,
            this.path,
            this.temp,
            this.base_path,
            this.relative_path,
            this.attributesToolStripMenuItem});
            this.menuVariable.Name = "menuVariable";
            this.menuVariable.Size = new System.Drawing.Size(176, 22);
            this.menuVariable.Text = "Variable";
            this.menuVariable.ToolTipText = "Insert a variable.";
            // now
            this.now.Name = "now";
            this.now.Size = new System.Drawing.Size(222, 22);
            this.now.Text = "Current date and time";
            this.now.ToolTipText = "Time the action runs.";
            // utcnow
            this.utcnow.Name = "utcnow";
            this.utcnow.Size = new System.Drawing.Size(222, 22);
            this.utcnow.Text = "Current date and time (UTC)";
            // path
            this.path.Name = "path";
            this.path.Size = new System.Drawing.Size(222, 22);
            this.path.Text = "Path to file";
            this.path.ToolTipText = "Path to the original file.";
            // temp
            this.temp.Name = "temp";
            this.temp.Size = new System.Drawing.Size(222, 22);
            this.temp.Text = "Path to temporary folder";
            // base_path
            this.base_path.Name = "base_path";
            this.base_path.Size = new System.Drawing.Size(222, 22);
            this.base_path.Text = "Path to monitored folder";
            // relative_path
            this.relative_path.Name = "relative_path";
            this.relative_path.Size = new System.Drawing.Size(222, 22);
            this.relative_path.Text = "Relative path to file";
            this.relative_path.ToolTipText = "Path relative to monitored folder";
            // attributesToolStripMenuItem
            this.attributesToolStripMenuItem.Name = "attributesToolStripMenuItem";
            this.attributesToolStripMenuItem.Size = new System.Drawing.Size(222, 22);
            this.attributesToolStripMenuItem.Text = "File attributes";
            // filterMenu
            this.filterMenu.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.filterMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.trim,
            this.lower,
            this.upper,
            this.fileName,
            this.filenamewithoutextension,
            this.extension,
            this.directory,
            this.dateformat,
            this.modified,
            this.created});
            this.filterMenu.Name = "filterMenu";
            this.filterMenu.Size = new System.Drawing.Size(176, 22);
            this.filterMenu.Text = "Filter";
            this.filterMenu.ToolTipText = "Insert a filter on a variable.";
            // trim
            this.trim.Name = "trim";
            this.trim.Size = new System.Drawing.Size(223, 22);
            this.trim.Text = "Trim";
            this.trim.ToolTipText = "Trim leading and trailing whitespace from variable.";
            // lower
            this.lower.Name = "lower";
            this.lower.Size = new System.Drawing.Size(223, 22);
            this.lower.Text = "To lower case";
            // TemplateEditor
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(607, 146);
            this.ControlBox = false;
            this.Controls.Add(this.tableLayoutPanel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.Name = "TemplateEditor";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Template Editor";
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
