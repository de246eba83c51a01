/*
 * Sets up a new Reprint action by pre-selecting the system default printer and letting the user
 * confirm it or choose another.
 */
using System;
using System.Printing;
using System.Windows.Forms;
using Manager.UI;
using Model.Actions;

namespace Manager.Initialisers
{
    public class ReprintInitialiser : IInitialiser
    {
        public Type Type => typeof(Reprint);

        public bool Initialise(object obj, Form form, string driverName)
        {
            var reprint = obj as Reprint;

            if (reprint == null)
            {
                // A null or wrong-typed object throws, because false means the user cancelled.
                throw new ApplicationException("Object passed to ReprintInitialiser not a Reprint object.");
            }

            // The default is stored on the object before the dialog opens, so the name stays set
            // even if the user cancels.
            reprint.PrinterName = GetDefaultPrinter();

            var presenter = new PrinterSelectionFormPresenter { PrinterName = reprint.PrinterName };

            if (presenter.ShowDialog(form) != DialogResult.OK)
            {
                return false;
            }

            reprint.PrinterName = presenter.PrinterName;

            return true;

        }

        /// <summary>
        /// Asks the local print server for its default queue and returns that queue's full name. If
        /// there is no default queue, or the query throws a SystemException, it returns an empty
        /// string so the dialog starts with nothing selected.
        /// </summary>
        private string GetDefaultPrinter()
        {
            try
            {
                // The server and queue objects are disposed as soon as the name has been read.
                using (var printServer = new LocalPrintServer())
                using (var defaultPrintQueue = printServer.DefaultPrintQueue)
                {
                    if (defaultPrintQueue != null)
                        return defaultPrintQueue.FullName;
                }
            }
            catch (System.SystemException) { }

            return "";
        }
    }
}
