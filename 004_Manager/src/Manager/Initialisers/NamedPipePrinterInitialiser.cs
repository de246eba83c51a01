/*
 * Creates a virtual printer fed through a named pipe. After the name, driver and configuration
 * dialogs, it assigns a unique pipe path and creates the port and the printer behind a progress
 * dialog. The port is removed again if creating the printer fails.
 */
using System;
using Manager.Initialisers;
using Manager.UI;
using Model;
using Model.Output;
using Model.Transactions;
using Model.VirtualPrinters;

namespace Manager.Initialisers
{
    public class NamedPipePrinterInitialiser : IInitialiser
    {
        private readonly IPortCreator _portCreator = new NamedPipePortCreator();
        private readonly IPrinterCreator _printerCreator = new PrinterCreator();

        public Type Type => typeof (NamedPipePort);

        public bool Initialise(object obj, System.Windows.Forms.Form owner, string driverName)
        {
            var presenter = new VirtualPrinterPresenter();
            if (presenter.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;

            var namedPipeVirtualPrinter = obj as NamedPipePort;
            // A wrong object type throws here rather than returning false, even though the first
            // dialog has already been accepted.
            if (namedPipeVirtualPrinter == null) throw new ApplicationException("Object passed to NamedPipePrinterInitialiser not a NamedPipePort object.");
            // A new GUID on every call makes each pipe path distinct, so two virtual printers
            // never share a pipe.
            namedPipeVirtualPrinter.PortName = $@"\\.\pipe\com.printdistributor.port\{Guid.NewGuid()}";
            namedPipeVirtualPrinter.NewPrinterName = presenter.PrinterName;

            var configurationPresenter = new ConfigurationPresenter(new ConfigurationForm(), namedPipeVirtualPrinter, presenter.DriverName);
            if (configurationPresenter.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;

            var progressPresenter = new ProgressFormPresenter("Creating virtual printer");
            progressPresenter.DisableQuitButton();
            progressPresenter.Run(owner, () =>
            {
                Create(namedPipeVirtualPrinter, presenter);
            });

            return true;
        }

        /// <summary>
        /// The readonly creator instances are reused across calls. All of their properties are set
        /// before either Do runs. The port is created first, and Undo runs only when printer
        /// creation throws, after which the exception is rethrown.
        /// </summary>
        private void Create(NamedPipePort namedPipeVirtualPrinter, VirtualPrinterPresenter presenter)
        {
            _portCreator.PortName = namedPipeVirtualPrinter.PortName;
            _printerCreator.PrinterName = presenter.PrinterName;
            _printerCreator.PrinterDriver = presenter.DriverName;
            _printerCreator.PortName = _portCreator.PortName;
            _portCreator.Do();
            try
            {
                _printerCreator.Do();
            }
            catch (Exception)
            {
                _portCreator.Undo();
                throw;
            }
        }
    }
}
