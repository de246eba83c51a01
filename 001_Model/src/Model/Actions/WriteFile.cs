/*
 * Writes the job's print stream to a file, replacing it or appending to it. The target path is a
 * template merged against the context. Run resolves the path, creates the target directory when
 * needed and copies the whole print stream from its start. The constructor sets the defaults,
 * including retry settings with retrying switched off.
 */
using Model.Logging;
using Model.Properties;
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace Model.Actions
{
    [DisplayName("Write File")]
    [Description("Write the print job to a file.")]
    [TabGroup(TabGroup.File)]
    public class WriteFile : PersistentObject, IAction, IRetryableAction
    {
        [Category("Description")]
        [DefaultValue("Write File")]
        [XmlAttribute]
        public string Title { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public System.Drawing.Image Icon32 { get { return Resources.writefile32; } }

        [Browsable(false)]
        [XmlIgnore]
        public System.Drawing.Image Icon64 { get { return Resources.writefile64; } }

        [Category("Settings")]
        [Description("Set the path of the destination file.")]
        [DisplayName("Destination Path")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute]
        public string Destination { get; set; }

        [Category("Settings")]
        [Description("Select whether the new data should overwrite the existing file or be appended to the end.")]
        [XmlAttribute]
        [DefaultValue(WriteMode.Overwrite)]
        public WriteMode Mode { get; set; }

        [Category("Settings")]
        [DisplayName("Retry")]
        [Description("Retry action on failure.")]
        public Retry Retry { get; set; }

        public bool ShouldSerializeRetry() { return !Equals(this.Retry, new Retry()); }

        public WriteFile()
        {
            this.Title = "Write File";
            this.Mode = WriteMode.Overwrite;
            this.Retry = new Retry
            {
                RetryOnFailure = false,
                MaximumRetries = 5,
                TimeBetweenRetries = new Interval(1, Interval.UnitOfMeasure.Seconds)
            };
        }

        public void Run(Context context)
        {
            // The template is merged first, so a Destination that resolves to empty or whitespace
            // is rejected even when the raw property is not.
            string path = new Template(Destination).Merge(context);

            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ApplicationException("Path must not be empty in Write File action");
            }

            var originalStream = context.GetValue("_stream") as Stream;

            if (originalStream == null)
            {
                throw new ApplicationException("No _stream object in WriteFile.Run");
            }

            // Create directory if it doesn't exist.
            var directory = new FileInfo(path).Directory;
            // Directory is null for a root path such as C:\, where there is no parent folder to
            // work from.
            if (directory == null)
            {
                throw new ApplicationException("Couldn't establish directory for path in WriteFile action.");
            }

            string targetDir = directory.FullName;
            if (!Directory.Exists(targetDir))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(targetDir);
            }

            // Rewound so the full print job is written however far earlier actions read the
            // stream.
            originalStream.Seek(0, SeekOrigin.Begin);

            // Create truncates an existing file. Append creates the file when it is missing and
            // otherwise writes after its current end.
            using (var file = File.Open(path, Mode == WriteMode.Overwrite ? FileMode.Create : FileMode.Append, FileAccess.Write))
            {
                originalStream.CopyTo(file);
            }

            Logger.LogInfo("Written to file file://" + path, context);
        }

        public enum WriteMode
        {
            Overwrite,
            Append
        }
    }
}
