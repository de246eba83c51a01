/*
 * Gives a new WriteFile action a default destination under C:\Archive, named with a placeholder
 * plus the driver's default extension. For example, "Microsoft Print To PDF" gives "C:\Archive\??
 * serialnumber ??.pdf".
 */
using System;
using System.Windows.Forms;
using Model.Actions;

namespace Manager.Initialisers
{
    public class WriteFileInitialiser : IInitialiser
    {
        public bool Initialise(object obj, Form form, string driverName)
        {
            ((WriteFile)obj).Destination = (@"C:\Archive\?? serialnumber ??" + DriverType.GetDefaultFileExtension(driverName));
            return true;
        }

        public Type Type => typeof(WriteFile);
    }
}
