using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using Model.Logging;

namespace Model.Actions
{
    /// <summary>
    /// Write a message to the log.
    /// </summary>
    [DisplayName("Log Message")]
    [Description("Send text to the log.")]
    [TabGroup(TabGroup.Advanced)]
    public class LogMessage : PersistentObject, IAction, ITreeObject, IObjectWithIcon, IValidate
    {
        /// <summary>
        /// Title that appears in designer.
        /// </summary>
        [XmlAttribute]
        [Category("Description")]
        [DefaultValue("Log Message")]
        [ReadOnly(true)]
        public string Title
        {
            get
            {
                return "Log Message: " + this.Message;
            }

            // Values written here are discarded. The displayed title is always built from Message,
            // so the assignment in the constructor has no effect.
            set
            { }
        }

        /// <summary>
        /// Gets the default icon for the item.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32 => Properties.Resources.logmessage32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Properties.Resources.logmessage64;

        /// <summary>
        /// Message.
        /// </summary>
        [Category("Settings")]
        [XmlAttribute]
        [DefaultValue("New Print: ?? DocumentName ?? from: ?? Username ??.")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager",
            typeof(System.Drawing.Design.UITypeEditor))]
        public string Message { get; set; }

        /// <summary>
        /// True if a log error entry will be created instead of infomation log.
        /// </summary>
        [XmlAttribute]
        [Category("Settings")]
        [DefaultValue(false)]
        [Description("Log an error message")]
        [Browsable(false)]
        public bool Error
        {
            // True only for Error. Warning and Trace read as false.
            get
            {
                return this.Level == Level.Error;
            }

            // Setting false always resets Level to Info, so a Trace or Warning level is lost.
            // Setting true always gives Error.
            set
            {
                this.Level = value ? Level.Error : Level.Info;
            }
        }

        /// <summary>
        /// The level of the log entry that will be created.
        /// </summary>
        [XmlAttribute]
        [Category("Settings")]
        [DefaultValue(Level.Info)]
        [Description("Level of log entry")]
        public Level Level { get; set; } = Level.Info;

        /// <summary>
        /// Constructor
        /// </summary>
        public LogMessage()
        {
            this.Title = "Log Message";
            // This matches the DefaultValue attribute, so XmlSerializer leaves Message out of the
            // XML until it is changed.
            this.Message = "New Print: ?? DocumentName ?? from: ?? Username ??.";
        }

        /// <summary>
        /// Common entry point for all actions.
        /// </summary>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.
        /// </param>
        public void Run(Context context)
        {
            // The template is rebuilt and merged on every run, so each entry reflects the current
            // context.
            Template template = new Template(this.Message);

            switch (this.Level)
            {
                case Level.Trace:
                    Logger.LogTrace(template.Merge(context), context);
                    break;
                case Level.Info:
                    Logger.LogInfo(template.Merge(context), context);
                    break;
                case Level.Warning:
                    Logger.LogWarning(template.Merge(context), context);
                    break;
                case Level.Error:
                    Logger.LogError(template.Merge(context), context);
                    break;
                default:
                    // Reached only by a Level value outside the named members, such as an integer
                    // cast to Level.
                    throw new ArgumentOutOfRangeException("In LogMessage::Run");
            }
        }

        /// <summary>
        /// Make sure that the Message property has data.
        /// </summary>
        /// <param name="root">Tree root used to search for objects by GUID.</param>
        /// <returns>Enumerator to a list of string error messages.</returns>
        public IEnumerable<string> Validate(ITreeObject root)
        {
            // A whitespace-only message passes this check. Null or empty gives exactly one error.
            if (string.IsNullOrEmpty(this.Message))
            {
                yield return "The Message proprty in the Log Message action cannot be empty";
            }
        }
    }
}
