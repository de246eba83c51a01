/*
 * Sets up a new RunAs action by showing the credentials dialog on the object itself.
 */
using System;
using System.Windows.Forms;
using Manager.UI;
using Model.Actions;

namespace Manager.Initialisers
{
    public class RunAsInitialiser : IInitialiser
    {
        public bool Initialise(object obj, Form form, string driverName)
        {
            // Unlike RunAsEditor, no clone is made; the dialog's boolean result is returned
            // directly.
            var presenter = new RunAsPresenter((RunAs)obj);
            return presenter.ShowDialog(form);
        }

        public Type Type => typeof(RunAs);
    }
}
