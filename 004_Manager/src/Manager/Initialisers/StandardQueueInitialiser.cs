/*
 * Sets up a queue reached through a TCP/IP port and creates the matching port and printer. ShowUI
 * collects the printer name and driver, picks a free port number, derives the port name, fills
 * both creators and shows the configuration dialog. Create then builds the port, then the printer.
 * The creators keep their settings between the two calls, so Create must follow a confirmed ShowUI
 * on the same instance.
 */
using System;
using System.Windows.Forms;
using Manager.UI;
using Model.Queues;
using Model.Transactions;

namespace Manager.Initialisers
{
    public class StandardQueueInitialiser : IInitialiser, IPrinterInitialiser
    {
        // Member variables
        public IPortCreator PortCreator = new TcpipPortCreator();
        /// <summary>
        /// Both creators are public fields, so other implementations can be assigned before ShowUI
        /// fills them in.
        /// </summary>
        public IPrinterCreator PrinterCreator = new PrinterCreator();

        // Properties
        public Type Type => typeof(StandardQueue);

        // Methods
        public bool Initialise(object obj, Form owner, string driverName)
        {
            // Only the ShowUI/Create path applies to this queue type, so this entry point always
            // throws.
            throw new NotImplementedException(nameof(StandardQueueInitialiser) + "::Initialise");
        }

        public bool ShowUI(object obj, Form form, string driverName)
        {
            var printerPresenter = new VirtualPrinterPresenter();

            if (printerPresenter.ShowDialog(form) != DialogResult.OK)
            {
                return false;
            }

            var port = obj as StandardQueue;

            // A null or wrong-typed object returns false here, after the printer dialog.
            // NamedPipeQueueInitialiser throws in the same case.
            if (port == null)
            {
                return false;
            }

            port.Title = printerPresenter.PrinterName;
            // The search for a free port number starts from the configured base port.
            port.PortNumber = ManagerProgram.Configuration.GetNextAvailablePortNumber(ManagerProgram.Configuration.Options.AppDirectBasePort);
            // The port name is derived from the number; for example, port 9101 gives
            // "com.printdistributor.port_9101".
            port.PortName = "com.printdistributor.port_" + port.PortNumber;

            // The port creator and the printer's port get the same name, which ties the printer to
            // this port.
            PortCreator.PortNumber = port.PortNumber;
            PortCreator.PortName = port.PortName;
            PrinterCreator.PrinterName = printerPresenter.PrinterName;
            PrinterCreator.PortName = PortCreator.PortName;
            PrinterCreator.PrinterDriver = printerPresenter.DriverName;

            var configuration = new ConfigurationPresenter(new ConfigurationForm(), port, printerPresenter.DriverName);

            // If this dialog is cancelled, the queue fields and creator settings stay filled in,
            // but the method returns false.
            return configuration.ShowDialog(form) == DialogResult.OK;
        }

        public void Create()
        {
            // The port is created first, because the printer needs it. If creating the printer
            // fails, the port is undone and the exception is rethrown.
            PortCreator.Do();

            try
            {
                PrinterCreator.Do();
            }
            catch (Exception)
            {
                PortCreator.Undo();

                throw;
            }
        }
    }
}
