/*
 * Sets up a direct printer queue through its printer-initialiser methods only. ShowUI picks a free
 * port number and shows the configuration dialog.
 */
using System;
using System.Windows.Forms;
using Manager.UI;
using Model.Queues;

namespace Manager.Initialisers
{
    public class DirectPrinterQueueInitialiser : IInitialiser, IPrinterInitialiser
    {
        public bool Initialise(object obj, Form form, string driverName)
        {
            // Only the ShowUI/Create path applies to this queue type, so this entry point always
            // throws.
            throw new NotSupportedException(nameof(DirectPrinterQueueInitialiser) + "::Initialise");
        }

        public bool ShowUI(object obj, Form form, string driverName)
        {
            var port = (DirectPrinterQueue)obj;
            // The next available port number is requested with 9100 as the base. It is stored on
            // the queue before the dialog opens, so the dialog shows it.
            port.PortNumber = ManagerProgram.Configuration.GetNextAvailablePortNumber(9100);

            var presenter = new ConfigurationPresenter(new ConfigurationForm(), port, null);

            return presenter.ShowDialog(form) == DialogResult.OK;
        }

        /// <summary>
        /// Does nothing; this queue type needs no port or printer created after ShowUI.
        /// </summary>
        public void Create()
        {
        }

        public Type Type => typeof(DirectPrinterQueue);
    }
}
