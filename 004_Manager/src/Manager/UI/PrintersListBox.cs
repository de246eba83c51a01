/*
 * A Windows Forms list box that draws each virtual printer in the configuration as a two-line
 * entry with an icon, and builds a right-click menu from the current selection. UpdateDataSource
 * rebinds the list to a fresh ShadowDataSource built from
 * ManagerProgram.Configuration.VirtualPrinters. The menu code maps selected indices straight back
 * into that same collection, so list positions and configuration positions must stay aligned. The
 * menu is rebuilt on every selection change, and each action item carries a printer name in Tag.
 * The handlers read that name from the clicked MenuItem, act through UICommand, the printer APIs
 * or the queue object, and several of them refresh the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using frogmore.winsvc;
using Model;
using Model.Logging;
using Model.Queues;
using static Model.NativeMethods;

namespace Manager.UI
{
    public sealed class PrintersListBox : ListBox
    {
        /// <summary>
        /// The regular font is used for the description line, and a bold copy of it for the title
        /// line.
        /// </summary>
        private readonly Font _font = SystemFonts.MessageBoxFont;
        /// <summary>
        /// Written by OnMeasureItem and read by OnDrawItem for centring, so it stays zero until a
        /// measure has happened.
        /// </summary>
        private int _lineHeight;

        public PrintersListBox()
        {
            MeasureItem += OnMeasureItem;
            DrawItem += OnDrawItem;
            DoubleClick += OnDoubleClick;
            SelectedIndexChanged += OnSelectedIndexChanged;
            MouseDown += OnMouseDown;

            ContextMenu = CreateContextMenu();
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            // Only a right click changes the selection here; left-click selection is left to the
            // base ListBox.
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            var index = IndexFromPoint(e.Location);
            if (index == -1)
            {
                return;
            }

            // Right-clicking an item that is already selected keeps a multi-selection intact, so
            // the menu applies to all of it. Right-clicking an unselected item replaces the
            // selection with that one item.
            if (!SelectedIndices.Contains(index))
            {
                ClearSelected();
                SetSelected(index, true);
            }
        }

        private void OnMeasureItem(object sender, MeasureItemEventArgs e)
        {
            using var graphics = Parent.CreateGraphics();
            // Scales a 48-pixel row from 96 DPI to the parent's vertical DPI; for example, at 144
            // DPI the row is 48 * 144 / 96 = 72 pixels high.
            _lineHeight = (int)(48f * graphics.DpiY / 96f);
            e.ItemWidth = Parent.Width;
            e.ItemHeight = _lineHeight;
        }

        private void OnDrawItem(object sender, DrawItemEventArgs e)
        {
            var dataSource = Items;
            // Indices outside the current items are ignored; -1 can arrive when the list has
            // nothing to draw.
            if (e.Index >= dataSource.Count || e.Index < 0)
            {
                return;
            }
            e.DrawBackground();
            if (e.State.HasFlag(DrawItemState.Selected))
            {
                e.DrawFocusRectangle();
            }

            // Items that are not ShadowDataItem still get a background and focus rectangle, but no
            // icon or text.
            if (!(dataSource[e.Index] is ShadowDataItem shadowDataItem))
            {
                return;
            }

            using var parentGraphics = Parent.CreateGraphics();
            // The icon is looked up by the item's Type name used as the image-list key, and image
            // is null when no image has that key.
            using var image = IconsImageList.GetImageList(parentGraphics).Images[shadowDataItem.Type.ToString()];
            var graphics = e.Graphics;
            using var brush = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ? Color.White : Color.Black);
            // Title and description take two font lines together. off centres that block
            // vertically: with a 48-pixel row and a 15-pixel font, height is 30 and off is (48 -
            // 30) / 2 = 9.
            var height = _font.Height * 2;
            var off = (_lineHeight - height) / 2;
            using var textFont = new Font(_font, FontStyle.Bold);

            // draw icon
            if (image != null)
            {
                // The same offset is used for x and y, which centres the icon in a square as wide
                // as the row is high. The text then starts just to the right of that square, at
                // Left + _lineHeight.
                var imageOff = (_lineHeight - image.Height) / 2;
                graphics.DrawImage(image, e.Bounds.Left + imageOff, e.Bounds.Top + imageOff, image.Width, image.Height);
            }

            // draw printer name
            graphics.DrawString(shadowDataItem.Title, textFont, brush, e.Bounds.Left + _lineHeight, e.Bounds.Top + off);

            // draw printer driver
            graphics.DrawString(shadowDataItem.Description, _font, brush, e.Bounds.Left + _lineHeight, e.Bounds.Top + off + _font.Height);
        }

        private void OnSelectedIndexChanged(object sender, EventArgs args)
        {
            // The menu's items depend on which queues are selected, so it is rebuilt whenever the
            // selection changes.
            ContextMenu = CreateContextMenu();
        }

        private void OnDoubleClick(object sender, EventArgs e)
        {
            var selectedIndex = SelectedIndex;
            if (selectedIndex < 0)
            {
                return;
            }

            // After the edit dialog the list is refreshed, and the index is put back so the edited
            // printer stays selected.
            UICommand.EditPrinter(this, selectedIndex);

            UpdateDataSource();
            SelectedIndex = selectedIndex;
        }

        public void UpdateDataSource()
        {
            // Calls from other threads are marshalled synchronously onto the UI thread before the
            // control is touched.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(UpdateDataSource));
                return;
            }

            var shadow = new ShadowDataSource(ManagerProgram.Configuration.VirtualPrinters);
            // If the new snapshot reports itself equal to the bound one, nothing is rebound and
            // the current selection is left alone.
            if (shadow.Equals(DataSource))
            {
                return;
            }

            var previousSelectedIndex = SelectedIndex;
            DataSource = shadow;
            // The old index is restored only if it still exists; for example, after deleting the
            // last of three printers, index 2 is out of range and no selection is restored.
            if (previousSelectedIndex >= 0 && previousSelectedIndex < Items.Count)
            {
                SelectedIndex = previousSelectedIndex;
            }
        }

        public ContextMenu CreateContextMenu()
        {
            return new ContextMenu(CreateContextMenuItems());
        }

        MenuItem[] CreateContextMenuItems()
        {
            // only consider IQueues for selected Printers
            var selectedQueues = SelectedIndices.Cast<int>()
                .Select(i => ManagerProgram.Configuration.VirtualPrinters[i])
                .OfType<IQueue>()
                .ToList();
            if (selectedQueues.Count == 0)
            {
                // With no IQueue entries in the selection, null is returned instead of an item
                // array.
                return null;
            }
            // A queue can expose several printer names, so names from all selected queues are
            // merged and duplicates are dropped.
            var selectedPrinterNames = selectedQueues.SelectMany(q => q.PrinterNames).Distinct().ToList();

            // Selecting more than one queue disables Edit and every item that needs a Win32 queue.
            var multipleQueueSelection = selectedQueues.Count > 1;

            var items = new List<MenuItem>
            {
                new MenuItem("Edit", OnContextMenuEditPrinter)
                {
                    DefaultItem = true,
                    Enabled = !multipleQueueSelection
                }
            };

            // Win32Queues support some extra functions
            var win32QueuesIncluded = selectedQueues.OfType<IWin32Queue>().Any();
            // Each of these items needs exactly one selected queue that is an IWin32Queue.
            items.Add(CreateContextMenuItem(selectedPrinterNames, "See what's printing",
                OnContextMenuSeeWhatsPrintingClick, enabled: !multipleQueueSelection & win32QueuesIncluded));

            // A menu item whose text is "-" is shown as a separator line.
            items.Add(new MenuItem("-") { Name = "_" });
            items.Add(CreateContextMenuItem(selectedPrinterNames, "Printer properties",
                OnContextMenuPrinterPropertiesClick, enabled: !multipleQueueSelection & win32QueuesIncluded));
            items.Add(CreateContextMenuItem(selectedPrinterNames, "Printing preferences",
                OnContextMenuPrintingPreferencesClick, enabled: !multipleQueueSelection & win32QueuesIncluded));
            items.Add(CreateContextMenuItem(selectedPrinterNames, "Rename printer", OnContextMenuRenamePrinter,
                enabled: !multipleQueueSelection & win32QueuesIncluded));
            items.Add(CreateContextMenuItem(selectedPrinterNames, "Change printer driver", OnContextMenuChangePrinterDriver,
                enabled: !multipleQueueSelection & win32QueuesIncluded));
            // Delete is always enabled, whatever kinds of queue are selected.
            items.Add(CreateContextMenuItem(selectedPrinterNames, "Delete printer", OnContextMenuDeletePrinter, enabled: true));


            // Test Print is enabled when at least one selected queue is an ITestableQueue, even if
            // several queues are selected.
            var testablesIncluded = selectedQueues.OfType<ITestableQueue>().Any();

            items.Add(new MenuItem("-") { Name = "_" });
            items.Add(CreateContextMenuItem(selectedPrinterNames, "Test Print", OnContextMenuTestPrint, enabled: testablesIncluded));

            // NamedPipes queues support converting to a standard printer
            var selectedLegacyPrinters = selectedQueues.OfType<NamedPipeQueue>()
                .SelectMany(npq => npq.PrinterNames)
                .Distinct()
                .ToList();

            items.Add(new MenuItem("-") { Name = "_" });
            // Only names from NamedPipeQueue entries are offered here. With none, the item becomes
            // an empty submenu and is disabled.
            items.Add(CreateContextMenuItem(selectedLegacyPrinters, "Convert to standard printer",
                OnContextMenuConvertLegacyPrinterToStandard, enabled: selectedLegacyPrinters.Any()));

            return items.ToArray();
        }

        static MenuItem CreateContextMenuItem(IReadOnlyCollection<string> printerNames, string text, Action<object, EventArgs> func, bool enabled)
        {
            // One name gives a single clickable item tagged with that name. Several names give a
            // submenu with one child per printer, each tagged with its own name, so handlers
            // always read the target from the clicked leaf item.
            if (printerNames.Count == 1)
            {
                var printerName = printerNames.First();
                return new MenuItem(text, func.Invoke)
                {
                    Name = "_" + text,
                    Tag = printerName,
                    Enabled = enabled
                };
            }

            // The parent of the submenu has no click handler; only its children run func.
            return new MenuItem(text, printerNames.Select(printerName => new MenuItem(printerName, func.Invoke)
            {
                Tag = printerName
            }).ToArray())
            {
                Name = "_" + text,
                Enabled = enabled
            };
        }

        private void OnContextMenuEditPrinter(object sender, EventArgs eventArgs)
        {
            var selectedIndex = SelectedIndex;
            // Edits the item at SelectedIndex, even though the menu was built from all selected
            // indices; with several queues selected, Edit is disabled.
            UICommand.EditPrinter(this, selectedIndex);
            UpdateDataSource();
            SelectedIndex = selectedIndex;
        }

        private void OnContextMenuSeeWhatsPrintingClick(object sender, EventArgs args)
        {
            // Tag is null when the sender is not a MenuItem.
            var printerName = (string)(sender as MenuItem)?.Tag;

            SHInvokePrinterCommand(IntPtr.Zero, 0, printerName, null, false);
        }

        private void OnContextMenuPrintingPreferencesClick(object sender, EventArgs args)
        {
            var printerName = (string)(sender as MenuItem)?.Tag;

            SHInvokePrinterCommand(IntPtr.Zero, 6, printerName, null, false);
        }

        private void OnContextMenuPrinterPropertiesClick(object sender, EventArgs args)
        {
            var printerName = (string)(sender as MenuItem)?.Tag;

            // Passed as a modal call with this control as owner, so HandleMisconfiguredTcpPorts
            // runs after the properties dialog closes.
            SHInvokePrinterCommand(Handle, 1, printerName, null, true);

            UICommand.HandleMisconfiguredTcpPorts();
        }

        private void OnContextMenuChangePrinterDriver(object sender, EventArgs e)
        {
            // A direct cast, so a sender that is not a MenuItem throws InvalidCastException.
            string printerName = (string)(((MenuItem)sender).Tag);
            var defaults = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ALL_ACCESS
            };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
            {
                var printerInfo = printer.GetPrinter();
                var driverName = printerInfo.pDriverName;

                var presenter = new ChangeDriverPresenter {DriverName = driverName};
                // Cancelling the driver dialog leaves the printer unchanged.
                if (!presenter.ShowModal(Parent))
                {
                    return;
                }

                // Only the driver name is changed; every other field read by GetPrinter is written
                // back as it was.
                printerInfo.pDriverName = presenter.DriverName;

                var progress = new ProgressFormPresenter("Changing printer driver");
                // The progress form's quit button is disabled while the new driver is being set.
                progress.DisableQuitButton();
                progress.Run(this, () =>
                {
                    printer.SetPrinter(printerInfo, 0);
                    Logger.LogInfo("Printer " + printerName + " driver changed to " + presenter.DriverName);
                });
            }
        }

        private void OnContextMenuDeletePrinter(object sender, EventArgs eventArgs)
        {
            var menuItem = sender as MenuItem;
            if (!(sender is MenuItem))
            {
                throw new ApplicationException("Expected a MenuItem in OnContextMenuDeletePrinter");
            }

            var printerName = (string)menuItem.Tag;
            // Redrawing is suspended during the deletion; the finally block resumes it even if
            // DeletePrinters throws.
            BeginUpdate();
            try
            {
                // Only the clicked printer name is passed, together with every selected queue.
                UICommand.DeletePrinters(new List<string> { printerName }, GetSelectedQueues().ToList(), this);
            }
            finally
            {
                EndUpdate();
            }
            UpdateDataSource();
        }

        private void OnContextMenuRenamePrinter(object sender, EventArgs e)
        {
            var printerName = (string)(sender as MenuItem)?.Tag;

            var presenter = new RenamePrinterPresenter(printerName);
            // The printer is changed only when the rename dialog is confirmed, and is written back
            // under the new name.
            if (presenter.ShowDialog(Parent))
            {
                var defaults = new PRINTER_DEFAULTS
                {
                    DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ALL_ACCESS
                };

                using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
                {
                    var printerInfo = printer.GetPrinter();
                    printerInfo.pPrinterName = presenter.PrinterName;
                    printer.SetPrinter(printerInfo, 0);
                }

                Logger.LogInfo($"Printer {printerName} renamed to {presenter.PrinterName}");
                // CachingLocalPrintServer.Reset is called only after a completed rename.
                CachingLocalPrintServer.Reset();
            }
        }

        private void OnContextMenuTestPrint(object sender, EventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
            {
                throw new ApplicationException("Expected a MenuItem in OnContextMenuTestPrint");
            }
            var printerName = (string)menuItem.Tag;

            // Looks up the selected queue that owns the clicked name; First throws if no selected
            // testable queue has it.
            var testablePrinter = GetSelectedQueues()
                .Where(q => q.PrinterNames.Contains(printerName))
                .OfType<ITestableQueue>()
                .First();

            var progressForm = new ProgressFormPresenter("Test Print");
            progressForm.Run(Parent, () =>
            {
                // The progress form's window handle is given to TestPrint.
                testablePrinter.TestPrint(printerName, progressForm.Handle);
            });
        }

        private void OnContextMenuConvertLegacyPrinterToStandard(object sender, EventArgs eventArgs)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
            {
                throw new ApplicationException("Expected a MenuItem in ConvertLegacyPrinterToStandard");
            }
            var printer = menuItem.Tag as string;

            // First throws if no selected NamedPipeQueue lists this printer name.
            var queue = GetSelectedQueues()
                .OfType<NamedPipeQueue>()
                .Where(q => q.PrinterNames.Contains(printer))
                .First();

            UICommand.ConvertLegacyPrinterToStandard(queue, this);
            UpdateDataSource();
        }

        public IEnumerable<IQueue> GetSelectedQueues()
        {
            // Evaluated lazily. Because it uses Cast rather than OfType, every selected
            // configuration entry must be an IQueue, or enumerating the result throws.
            return SelectedIndices
                .Cast<int>()
                .Select(i => ManagerProgram.Configuration.VirtualPrinters[i])
                .Cast<IQueue>();
        }

        internal void SetSelected(int index)
        {
            if(InvokeRequired)
            {
                // Unlike UpdateDataSource, this is queued asynchronously, so the call returns
                // before the selection changes.
                BeginInvoke(new MethodInvoker(() =>
                {
                    SetSelected(index);
                }));
                return;
            }

            // Clears any multi-selection first, so only the given index is selected afterwards.
            ClearSelected();
            SelectedIndex = index;
        }
    }
}
