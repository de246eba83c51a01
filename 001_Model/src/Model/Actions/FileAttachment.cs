using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using Model.Logging;

namespace Model.Actions
{
    /// <summary>
    /// Attach a file to an email.
    /// </summary>
    [DisplayName("Attachment")]
    [Description("Attach a file to the email.")]
    [TabGroup(TabGroup.Attachments)]
    public class FileAttachment : PersistentObject, IAttachment, ITreeObject, IObjectWithIcon, IValidate
    {
        /// <summary>
        /// Gets the default icon for the item.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32 => Properties.Resources.fileattachment32;

        /// <summary>
        /// Large icon for the designer's large icon view.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Properties.Resources.fileattachment64;

        /// <summary>
        /// Path of the file to attach.
        /// </summary>
        [Category("Settings")]
        [Description("Path of the file to attach to the email.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager",
            typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute]
        [DefaultValue("?? PrintFilePath ??")]
        public string Path { get; set; }

        /// <summary>
        /// Name of the file as it appears in the attachment.
        /// </summary>
        [Category("Settings")]
        [Description("Name of the attachment as it appears in the message.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager",
            typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute]
        [DisplayName("Attachment Name")]
        [DefaultValue("?? SerialNumber ??.pdf")]
        public string AttachmentName { get; set; }

        /// <summary>
        /// Title in the designer of this attachment.
        /// </summary>
        [XmlAttribute]
        [Category("Description")]
        [DefaultValue("Attachment")]
        public string Title { get; set; } = "Attachment";

        /// <summary>
        /// Constructor.
        /// </summary>
        public FileAttachment()
        {
            this.Path = "?? PrintFilePath ??";
            this.AttachmentName = "?? SerialNumber ??.pdf";
        }

        /// <summary>
        /// Create attachment.
        /// </summary>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.</param>
        /// <returns>The attachment ready to send.</returns>
        public System.Net.Mail.Attachment Prepare(Context context)
        {
            // Path and AttachmentName are templates, merged for each job from the context values.
            Template t = new Template(this.Path);

            string path = t.Merge(context);

            Template tn = new Template(this.AttachmentName);

            string name = tn.Merge(context);

            // This check runs after merging because template fields can expand to an empty path.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ApplicationException("File not found in FileAttachment: " + path);
            }

            if (File.Exists(path) == false)
            {
                throw new ApplicationException("The file " + path + " does not exist, Path property must reference a file.");
            }

            // The MIME type comes from the attachment name, not from the source file. With the
            // default "?? SerialNumber ??.pdf", the ".pdf" extension decides the type.
            string mediaType = GetMimeType(name);
            // The stream stays open. The returned Attachment owns it and closes it when the
            // Attachment is disposed.
            FileStream fs = File.OpenRead(path);

            if (fs == null)
            {
                throw new ApplicationException("Null _stream in FileAttachment");
            }

            Logger.LogInfo("Attaching file " + path + " as " + name, null);

            return new System.Net.Mail.Attachment(
                contentStream: fs,
                name: name,
                mediaType: mediaType);
        }

        /// <summary>
        /// Get the mime type for a path by consulting the registry.
        /// </summary>
        /// <param name="fileName">Path to file with extension.</param>
        /// <returns>Mime type or application/unknown if mime type not in registry.</returns>
        public static string GetMimeType(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ApplicationException("Path null or whitespace in FileAttachment");
            }

            // The extension includes the dot, for example ".pdf", and is lower-cased before the
            // registry lookup.
            string extension = System.IO.Path.GetExtension(fileName).ToLower();

            using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(extension))
            {
                // A missing key, or a key without a "Content Type" value, gives
                // "application/unknown".
                return regKey?.GetValue("Content Type")?.ToString() ?? "application/unknown";
            }
        }

        /// <summary>
        /// Make sure the file attachment has a name.
        /// </summary>
        /// <param name="root">Tree root used to search for objects by GUID.</param>
        /// <returns>Enumerator of string error messages.</returns>
        public IEnumerable<string> Validate(ITreeObject root)
        {
            // An empty Path is not reported here; it fails only when Prepare runs.
            if (string.IsNullOrWhiteSpace(this.AttachmentName))
            {
                yield return "AttachmentName property in File Attachment cannot be empty.";
            }
        }
    }
}
