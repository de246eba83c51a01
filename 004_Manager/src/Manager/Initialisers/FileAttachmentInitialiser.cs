/*
 * Gives a new FileAttachment a default attachment name made from a fixed placeholder plus the
 * driver's default extension. It always succeeds.
 */
using System;
using System.Windows.Forms;
using Model.Actions;

namespace Manager.Initialisers
{
    public class FileAttachmentInitialiser : IInitialiser
    {
        public bool Initialise(object obj, Form form, string driverName)
        {
            var fileAttachment = (FileAttachment)obj;

            fileAttachment.AttachmentName = GetDefaultFileAttachmentName(driverName);

            return true;
        }

        private static string GetDefaultFileAttachmentName(string driverName)
        {
            // For example, driver "Generic / Text Only" gives "?? SerialNumber ??.txt", and a null
            // driver name gives "?? SerialNumber ??.prn".
            return "?? SerialNumber ??" + DriverType.GetDefaultFileExtension(driverName);
        }

        public Type Type => typeof(FileAttachment);
    }
}
