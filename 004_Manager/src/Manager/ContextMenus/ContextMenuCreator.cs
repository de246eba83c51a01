/*
 * Builds the right-click menu for a virtual port: an Edit item plus shell printer actions and
 * Delete, each aimed at one of the port's printer names. Action items carry the target name in
 * their Tag, and every handler reads it back from the clicked MenuItem. Shell actions are sent
 * through SHInvokePrinterCommand with a numeric action code. Edit and Delete change the shared
 * Configuration and may save it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Manager.UI;
using Model;
using Model.VirtualPrinters;

namespace Manager.ContextMenus
{
    public class ContextMenuCreator
    {
        /// <summary>
        /// Shell print action codes passed as the command argument of SHInvokePrinterCommand.
        /// </summary>
        private const uint PrintActionOpen = 0;
        private const uint PrintActionProperties = 1;
        private const uint PrintActionTestPage = 4;
        private const uint PrintActionDocumentDefaults = 6;

        public ContextMenu CreateMenu(Form owner, PersistentObject obj, Configuration configuration)
        {
            return new ContextMenu(CreateMenuItems(owner, obj, configuration));
        }

        private MenuItem[] CreateMenuItems(Form owner, PersistentObject obj, Configuration configuration)
        {
            // Any object that is not an IVirtualPort is rejected with an exception. A port with no
            // printer names gets a null item array instead of a menu.
            var printer = obj as IVirtualPort;

            if (printer == null)
            {
                throw new NullReferenceException(nameof(ContextMenuCreator));
            }

            // The names are materialized once, so the count check and every CreateMenuItem call
            // see the same list.
            var printerNames = printer.PrinterNames.ToList();

            if (printerNames.Count == 0)
            {
                return null;
            }

            // Edit works on the whole port, so it needs no printer-name Tag. Delete's lambda
            // captures owner and configuration and forwards the sender, whose Tag names the
            // printer.
            return new[]
            {
                new MenuItem("Edit", (sender, args) => OnEditPrinter(owner, printer, configuration)) { DefaultItem = true },
                CreateMenuItem(printerNames, "See what's printing", OnSeeWhatsPrintingClick),
                CreateMenuItem(printerNames, "Printer properties", OnPrinterPropertiesClick),
                CreateMenuItem(printerNames, "Printing preferences", OnPrintingPreferencesClick),
                CreateMenuItem(printerNames, "Test Print", OnTestPrint),
                new MenuItem("-") { Name = "_" },
                CreateMenuItem(printerNames, "Delete", (sender, args) => OnDeletePrinter(owner, configuration, sender, printer))

            };
        }

        private static void OnEditPrinter(Form window, IVirtualPort printer, Configuration configuration)
        {
            // The dialog edits a deep clone, so Cancel leaves the stored object unchanged. On OK
            // the clone takes the original's slot and the configuration is saved.
            var clone = (printer as PersistentObject).DeepClone();

            // The driver is the first one reported, or null if the port is not an IWin32Printer or
            // reports none.
            var presenter = new ConfigurationPresenter(new ConfigurationForm(), clone, GetPrinterDriver(printer as IWin32Printer));

            var result = presenter.ShowDialog(window);

            if (result == DialogResult.OK)
            {
                // The index is looked up through the original object, because the clone is a
                // separate instance.
                var indexOfPrinter = configuration.VirtualPrinters.IndexOf(printer as PersistentObject);

                configuration.VirtualPrinters.Replace(indexOfPrinter, clone);
                configuration.Save();
            }
        }

        private static string GetPrinterDriver(IWin32Printer printer)
        {
            return printer?.GetDrivers().FirstOrDefault();
        }

        private static void OnDeletePrinter(Form owner, Configuration configuration, object sender, IVirtualPort printer)
        {
            var printerName = (sender as MenuItem)?.Tag as string;

            var result = MessageBox.Show(owner, $"Are you sure you want to delete the virtual printer?", "Print Distributor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

            if (result != DialogResult.OK)
            {
                return;
            }

            ProgressFormPresenter presenter = new ProgressFormPresenter("Deleting virtual printer");
            presenter.DisableQuitButton();

            // Only one name is deleted per click. The port itself is dropped and saved only once
            // its last name is gone. Otherwise only the bindings are refreshed so the list shows
            // the remaining names.
            presenter.Run(owner, () =>
            {
                printer.Delete(printerName);

                if (printer.PrinterNames.Count() == 0)
                {
                    configuration.VirtualPrinters.Remove(printer as PersistentObject);
                    configuration.Save();
                }
                else
                {
                    configuration.VirtualPrinters.ResetBindings();
                }
            });
        }

        private void OnTestPrint(object sender, EventArgs args)
        {
            // The name comes from the Tag set in CreateMenuItem. The command runs with no owner
            // window and not modal.
            var printerName = (sender as MenuItem)?.Tag as string;

            NativeMethods.SHInvokePrinterCommand(IntPtr.Zero, PrintActionTestPage, printerName, null, false);
        }

        private void OnPrinterPropertiesClick(object sender, EventArgs args)
        {
            var printerName = (sender as MenuItem)?.Tag as string;

            NativeMethods.SHInvokePrinterCommand(IntPtr.Zero, PrintActionProperties, printerName, null, false);
        }

        private void OnPrintingPreferencesClick(object sender, EventArgs args)
        {
            var printerName = (sender as MenuItem)?.Tag as string;

            NativeMethods.SHInvokePrinterCommand(IntPtr.Zero, PrintActionDocumentDefaults, printerName, null, false);
        }

        private void OnSeeWhatsPrintingClick(object sender, EventArgs args)
        {
            var printerName = (sender as MenuItem)?.Tag as string;

            NativeMethods.SHInvokePrinterCommand(IntPtr.Zero, PrintActionOpen, printerName, null, false);
        }

        /// <summary>
        /// With names ["A"], "Delete" becomes one item tagged "A". With ["A","B"], it becomes a
        /// parent item holding two children, "A" and "B", each tagged with its own name. The parent
        /// is named "_Delete" and has no Tag.
        /// </summary>
        private static MenuItem CreateMenuItem(IReadOnlyCollection<string> printerNames, string text, Action<object, EventArgs> func)
        {
            if (printerNames.Count == 1)
            {
                return new MenuItem(text, func.Invoke) { Name = "_" + text, Tag = printerNames.First() };
            }

            return new MenuItem(text, printerNames.Select(printerName => new MenuItem(printerName, func.Invoke) { Tag = printerName }).ToArray()) { Name = "_" + text };
        }
    }
}
