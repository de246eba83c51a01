/*
 * Builds the Manager's main window in code. A menu and a toolbar hold commands that act on the
 * printers list, a split puts that list above the log box, and a status bar shows the service
 * state. A two-second timer, started when the window is first shown, refreshes the status and the
 * list. Printers live in the shared ManagerProgram.Configuration, which the commands change and
 * save, and which Restore can replace outright. The slower steps run under a
 * ProgressFormPresenter, and the commands that change printers refresh the list when they finish.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Manager.Initialisers;
using Manager.Properties;
using Model;
using Model.Logging;
using Model.Queues;
using Model.ServiceStatus;

namespace Manager.UI
{
    /// <summary>
    /// The virtual printers and the log, with the commands of the Manager.
    /// </summary>
    public class MainWindow : Form, IClosable
    {
        /// <summary>
        /// OwnerDrawVariable leaves item drawing and heights to PrintersListBox. MultiExtended
        /// allows Shift and Ctrl selection, which Delete and Test print use, while Edit takes
        /// SelectedIndex. IntegralHeight off lets the list fill its pane exactly.
        /// </summary>
        private readonly PrintersListBox _printers = new PrintersListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawVariable, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false };
        private readonly ToolStripStatusLabel _serviceStatus = new ToolStripStatusLabel();
        /// <summary>
        /// A Forms timer ticks on the UI thread, so RefreshStatus can set controls directly; 2000
        /// ms gives the two-second refresh.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 2000 };

        public MainWindow()
        {
            Text = "Print Distributor Manager";
            ClientSize = new Size(900, 640);
            StartPosition = FormStartPosition.CenterScreen;

            var menu = new MenuStrip();
            menu.Items.Add(new ToolStripMenuItem("&File", null,
                new ToolStripMenuItem("&Backup...", null, (s, e) => Backup()),
                new ToolStripMenuItem("&Restore...", null, (s, e) => Restore()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("E&xit", null, (s, e) => Close())));
            menu.Items.Add(new ToolStripMenuItem("&Printer", null,
                new ToolStripMenuItem("&Add virtual printer...", Resources.add32, (s, e) => AddPrinter()),
                new ToolStripMenuItem("&Edit", Resources.edit32, (s, e) => EditPrinter()),
                new ToolStripMenuItem("&Delete", Resources.delete32, (s, e) => DeletePrinters()),
                new ToolStripMenuItem("&Test print", Resources.testprint32, (s, e) => TestPrint())));
            menu.Items.Add(new ToolStripMenuItem("&Service", null,
                new ToolStripMenuItem("&Start", null, (s, e) => ServiceStatusManagerFactory.GetServiceControl().Start()),
                new ToolStripMenuItem("S&top", null, (s, e) => ServiceStatusManagerFactory.GetServiceControl().Stop()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("&Install Windows service", null, (s, e) => UICommand.InstallService(this)),
                new ToolStripMenuItem("&Remove Windows service", null, (s, e) => UICommand.RemoveService())));
            // ManagerProgram.Configuration is read at click time, so after a Restore the options
            // dialog edits the restored configuration.
            menu.Items.Add(new ToolStripMenuItem("&Tools", null, new ToolStripMenuItem("&Options...", null, (s, e) => new OptionsPresenter(ManagerProgram.Configuration.Options).ShowDialog(this))));

            var toolStrip = new ToolStrip { ImageScalingSize = new Size(32, 32) };
            toolStrip.Items.Add(new ToolStripButton("Add", Resources.add32, (s, e) => AddPrinter()) { TextImageRelation = TextImageRelation.ImageAboveText });
            toolStrip.Items.Add(new ToolStripButton("Edit", Resources.edit32, (s, e) => EditPrinter()) { TextImageRelation = TextImageRelation.ImageAboveText });
            toolStrip.Items.Add(new ToolStripButton("Delete", Resources.delete32, (s, e) => DeletePrinters()) { TextImageRelation = TextImageRelation.ImageAboveText });
            toolStrip.Items.Add(new ToolStripButton("Test Print", Resources.testprint32, (s, e) => TestPrint()) { TextImageRelation = TextImageRelation.ImageAboveText });

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 360 };
            split.Panel1.Controls.Add(_printers);
            // LogTextBox is a property initializer, which runs before the constructor body, so the
            // box already exists here.
            split.Panel2.Controls.Add(LogTextBox);
            var status = new StatusStrip();
            status.Items.Add(_serviceStatus);
            // The Fill split comes first, so it docks last and takes the space the toolbar, menu
            // and status bar leave.
            Controls.AddRange(new Control[] { split, toolStrip, menu, status });
            MainMenuStrip = menu;

            _timer.Tick += (s, e) => RefreshStatus();
            Shown += (s, e) =>
            {
                RefreshStatus();
                _timer.Start();
                // The worker gets this window through Start(this), and as a background thread it
                // won't hold the process open.
                new Thread(UICommand.DeleteOrphansThread) { IsBackground = true, Name = "Delete orphans" }.Start(this);
            };
            // Stops the ticks that would otherwise refresh a closed window.
            FormClosed += (s, e) => _timer.Stop();
        }

        public LogRichTextBox LogTextBox { get; } = new LogRichTextBox { Dock = DockStyle.Fill, ReadOnly = true };

        private void RefreshStatus()
        {
            var serviceStatus = ServiceStatusManagerFactory.GetServiceStatusManager();
            _serviceStatus.Text = $"{serviceStatus.GetServiceName()} service {(serviceStatus.IsRunning() ? "running" : "stopped")}";
            _printers.UpdateDataSource();
        }

        private void AddPrinter()
        {
            if (!(new ObjectSelectorPresenter().SelectObject(typeof(IQueue)) is PersistentObject queue))
                return;
            // Only types whose initialiser is an IPrinterInitialiser can be added here. A missing
            // initialiser, or ShowUI returning false, stops before anything is created or saved.
            if (!(InitialiserFactory.GetInitialiser(queue.GetType()) is IPrinterInitialiser initialiser) || !initialiser.ShowUI(queue, this, null))
                return;
            var progress = new ProgressFormPresenter("Creating virtual printer");
            // The progress form's quit button is turned off while the printer is created.
            progress.DisableQuitButton();
            progress.Run(this, () =>
            {
                // If Create throws, the lines after it don't run, so the queue is neither added to
                // the configuration nor saved.
                initialiser.Create();
                ManagerProgram.Configuration.VirtualPrinters.Add(queue);
                ManagerProgram.Configuration.Save(true);
            });
            _printers.UpdateDataSource();
        }

        private void EditPrinter()
        {
            // With several printers selected this is the first of them; -1 means none is selected.
            var index = _printers.SelectedIndex;
            if (index < 0)
                return;
            UICommand.EditPrinter(this, index);
            _printers.UpdateDataSource();
        }

        private void DeletePrinters()
        {
            var queues = _printers.GetSelectedQueues().ToList();
            if (queues.Count == 0)
                return;
            // Printer names from all the selected queues are merged and each is passed once, so
            // two queues that share a printer name don't list it twice.
            UICommand.DeletePrinters(queues.SelectMany(q => q.PrinterNames).Distinct().ToList(), queues, this);
            _printers.UpdateDataSource();
        }

        private void TestPrint()
        {
            // Only queues that implement ITestableQueue are printed; the others are skipped.
            var queues = _printers.GetSelectedQueues().OfType<ITestableQueue>().ToList();
            if (queues.Count == 0)
                return;
            var progress = new ProgressFormPresenter("Test Print");
            // The queues print one after another inside a single progress run.
            progress.Run(this, () => queues.ForEach(queue => queue.TestPrint(null, progress.Handle)));
        }

        private void Backup()
        {
            using (var dialog = new SaveFileDialog { Filter = "Print Distributor backup (*.zip)|*.zip", FileName = "PrintDistributorBackup.zip" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // This is asked only after a file is chosen; cancelling the file dialog ends
                // Backup first.
                var includeLogFiles = MessageBox.Show(this, "Include the log files in the backup?", "Print Distributor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                new ProgressFormPresenter("Backup").Run(this, () => BackupHelper.Backup(dialog.FileName, ManagerProgram.Configuration, includeLogFiles));
            }
        }

        private void Restore()
        {
            using (var dialog = new OpenFileDialog { Filter = "Print Distributor backup (*.zip;*.xml)|*.zip;*.xml|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    var restored = BackupHelper.Restore(dialog.FileName, ManagerProgram.Configuration, new SelectAlternateDriverFormPresenter(this));
                    // A null result, or the current Configuration handed back, ends here with no
                    // save and no log line.
                    if (restored == null || restored == ManagerProgram.Configuration)
                        return;
                    // The shared Configuration is replaced before it is saved, so later commands
                    // and the Options menu use the restored one.
                    ManagerProgram.Configuration = restored;
                    new ProgressFormPresenter("Restoring").Run(this, () => ManagerProgram.Configuration.Save(true));
                    Logger.LogInfo("Restored " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    // A failed restore is logged to the log targets instead of being shown in a
                    // dialog.
                    Logger.LogError("Restore failed: " + ex.Message);
                }
                // Reached after a save or a logged failure; the early return above skips it.
                _printers.UpdateDataSource();
            }
        }
    }
}
