/*
 * Sets up a queue fed by a named pipe and creates the matching port and printer. ShowUI collects
 * the printer name and driver, gives the queue a unique pipe name, fills both creators and shows
 * the configuration dialog. Create then builds the port, then the printer. The creators keep their
 * settings between the two calls, so Create must follow a confirmed ShowUI on the same instance.
 */
using System;
using System.Windows.Forms;
using Manager.UI;
using Model.Queues;
using Model.Transactions;

namespace Manager.Initialisers
{
    public class NamedPipeQueueInitialiser : IInitialiser, IPrinterInitialiser
    {
        // Member variables
        private readonly IPortCreator _portCreator = new NamedPipePortCreator();
        /// <summary>
        /// Both creators hold the names set in ShowUI until Create runs.
        /// </summary>
        private readonly IPrinterCreator _printerCreator = new PrinterCreator();

        // Properties
        public Type Type => typeof(NamedPipeQueue);

        // Methods
        public bool Initialise(object obj, Form owner, string driverName)
        {
            // Only the ShowUI/Create path applies to this queue type, so this entry point always
            // throws.
            throw new NotSupportedException(nameof(NamedPipeQueueInitialiser) + "::Initialise");
        }

        public bool ShowUI(object obj, Form form, string driverName)
        {
            var printerPresenter = new VirtualPrinterPresenter();

            // Cancelling the printer dialog returns before the queue or creators are touched.
            if (printerPresenter.ShowDialog(form) != DialogResult.OK)
            {
                return false;
            }

            var port = obj as NamedPipeQueue;

            // The type check runs only after the printer dialog has been confirmed.
            if (port == null)
            {
                throw new ApplicationException("Object passed to NamedPipeQueueInitialiser not a NamedPipeQueue object.");
            }

            // A new GUID makes each pipe name unique, so two queues never share one. The same name
            // goes to the port creator and to the printer's port.
            port.PortName = @"\\.\pipe\com.printdistributor.port\" + Guid.NewGuid();
            port.Title = printerPresenter.PrinterName;

            _portCreator.PortName = port.PortName;

            _printerCreator.PrinterName = printerPresenter.PrinterName;
            _printerCreator.PrinterDriver = printerPresenter.DriverName;
            _printerCreator.PortName = _portCreator.PortName;

            var configuration = new ConfigurationPresenter(new ConfigurationForm(), port, printerPresenter.DriverName);

            // If this dialog is cancelled, the queue's fields and the creators' settings stay
            // filled in, but the method returns false.
            return configuration.ShowDialog(form) == DialogResult.OK;
        }

        public void Create()
        {
            // The port is created before the printer, which needs it. If creating the printer
            // fails, the port is undone and the original exception is rethrown.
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
