/*
 * Sets up a new PowerShellAction by editing its code in the PowerShell editor dialog.
 */
using System;
using System.Windows.Forms;
using Manager.TypeEditors.PowerShellEditor;
using Model.Actions;

namespace Manager.Initialisers
{
    public class PowerShellInitialiser : IInitialiser
    {
        public Type Type => typeof(PowerShellAction);

        public bool Initialise(object obj, Form form, string driverName)
        {
            // A null or wrong-typed object returns false quietly, without any UI.
            if (!(obj is PowerShellAction powerShell))
            {
                return false;
            }

            // The using declaration disposes the editor's form when the method returns, on every
            // path.
            using var presenter = new PowerShellEditorPresenter { Code = powerShell.Code };

            if (!presenter.ShowDialog(form))
                return false;

            // The code is copied back only after the dialog is confirmed.
            powerShell.Code = presenter.Code;

            return true;
        }
    }
}
