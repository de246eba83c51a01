/*
 * Sets up a new GhostScriptReprint action by asking the user which printer it should send to.
 */
using System;
using System.Windows.Forms;
using Manager.UI;
using Model.Actions;

namespace Manager.Initialisers
{
    public class GhostScriptReprintInitialiser : IInitialiser
    {
        public Type Type => typeof(GhostScriptReprint);

        public bool Initialise(object obj, Form form, string driverName)
        {
            // A null or wrong-typed object throws rather than returning false, which is reserved
            // for a cancelled dialog.
            var reprint = obj as GhostScriptReprint;

            if (reprint == null)
            {
                throw new ApplicationException("Object passed to GhostScriptReprintInitialiser not a GhostScriptReprint object.");
            }

            // The dialog is seeded with whatever PrinterName the new object already holds.
            // ReprintInitialiser, by contrast, first fills in the system default printer.
            var presenter = new PrinterSelectionFormPresenter { PrinterName = reprint.PrinterName };

            if (presenter.ShowDialog(form) != DialogResult.OK)
            {
                return false;
            }

            reprint.PrinterName = presenter.PrinterName;

            return true;
        }
    }
}
