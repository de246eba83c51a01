/*
 * Copies a PersistentObject to and from the clipboard as XML text stored under the custom format
 * "pdxml". The send method serializes the object, and the get method deserializes it back.
 */
using System.Windows.Forms;
using System.Xml.Serialization;
using System;
using Model;
using System.IO;

namespace Manager.UI
{
    public static class PDClipBoard
    {
        public static PersistentObject GetObjectFromClipboard()
        {
            // Yields null when the clipboard is empty, lacks the "pdxml" format, or holds that
            // format as something other than a string.
            string s = Clipboard.GetDataObject()?.GetData("pdxml") as string;
            if (s == null)
            {
                return null;
            }
            StringReader sr = new StringReader(s);
            XmlSerializer ser = new XmlSerializer(typeof(PersistentObject));
            // Any deserialization failure also returns null, so callers cannot tell malformed XML
            // from an empty clipboard.
            try
            {
                return ser.Deserialize(sr) as PersistentObject;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public static void SendObjectToClipboard(PersistentObject obj)
        {
            StringWriter writer = new StringWriter();
            XmlSerializer ser = new XmlSerializer(typeof(PersistentObject));
            ser.Serialize(writer, obj);
            string xml = writer.GetStringBuilder().ToString();
            Clipboard.SetDataObject(new DataObject("pdxml", xml));
        }
    }
}
