/*
 * Prepares a new Accumulate action by adding two children, a trigger list then an action group. No
 * UI is shown, and the method always reports success.
 */
using System;
using System.Windows.Forms;
using Model.Actions;
using Model.Triggers;

namespace Manager.Initialisers
{
    public class AccumulateInitialiser : IInitialiser
    {
        public bool Initialise(object obj, Form form, string driverName)
        {
            var accumulate = (Accumulate)obj;

            accumulate.Children.Add(new TriggerList());
            accumulate.Children.Add(new ActionGroup());

            return true;
        }

        public Type Type => typeof(Accumulate);
    }
}
