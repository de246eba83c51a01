/*
 * Edits the credentials of a RunAs action through a dialog that works on a copy, so cancelling
 * changes nothing.
 */
using System;
using System.Windows.Forms;
using Manager.UI;
using Model;
using Model.Actions;

namespace Manager.Editors
{
    public class RunAsEditor : IEditor
    {
        public Type Type => typeof(RunAs);

        public bool Edit(object obj, Form owner)
        {
            var runAs = (RunAs)obj;
            // The dialog edits a deep clone. Only the password, domain and user name are copied
            // back to the original, and only on success.
            var clone = (RunAs)((PersistentObject)obj).DeepClone();
            var presenter = new RunAsPresenter(clone);

            if (!presenter.ShowDialog(owner))
                return false;

            runAs.Password = clone.Password;
            runAs.Domain = clone.Domain;
            runAs.UserName = clone.UserName;

            return true;
        }
    }
}
