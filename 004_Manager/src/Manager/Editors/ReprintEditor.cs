/*
 * Changes the printer a Reprint action targets through a printer-selection dialog owned by the
 * given form.
 */
using System;
using System.Windows.Forms;
using Manager.UI;
using Model.Actions;

namespace Manager.Editors
{
    public class ReprintEditor : IEditor
    {
        public bool Edit(object obj, Form owner)
        {
            var reprint = obj as Reprint;

            // A null or non-Reprint object throws instead of returning false, because false is
            // kept to mean the user cancelled.
            if (reprint == null)
            {
                throw new ApplicationException("Object passed to ReprintEditor not a Reprint object.");
            }

            var presenter = new PrinterSelectionFormPresenter { PrinterName = reprint.PrinterName };

            if (presenter.ShowDialog(owner) != DialogResult.OK)
            {
                return false;
            }

            // The chosen name is copied back only after OK.
            reprint.PrinterName = presenter.PrinterName;
            return true;

        }

        public Type Type => typeof(Reprint);
    }
}
