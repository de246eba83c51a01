using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;
using Model.Actions;
using Model.Logging;

namespace Model
{
    /// <summary>
    /// Settings shared by every virtual printer. Properties marked AddToContext reach each job's
    /// context as variables named with a leading underscore (e.g. _SMTPHost).
    /// </summary>
    public class Options : PersistentObject
    {
        [Category("Actions")]
        [DisplayName("Before"), Description("Actions run before the actions of every virtual printer.")]
        [Editor("Manager.TypeEditors.ActionListTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        public ActionGroup Before { get; set; } = new ActionGroup { Title = "Before" };

        [Category("Actions")]
        [DisplayName("After"), Description("Actions run after the actions of every virtual printer.")]
        [Editor("Manager.TypeEditors.ActionListTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        public ActionGroup After { get; set; } = new ActionGroup { Title = "After" };

        [XmlAttribute, AddToContext]
        [Category("Email"), DisplayName("SMTP Host"), Description("The mail server that Send Mail uses.")]
        public string SMTPHost { get; set; } = "localhost";

        [XmlAttribute, AddToContext]
        [Category("Email"), DisplayName("SMTP Port"), DefaultValue(25)]
        public int SMTPPort { get; set; } = 25;

        [XmlAttribute, AddToContext]
        [Category("Email"), DisplayName("Secure Connection"), Description("Use SSL/TLS to connect to the mail server."), DefaultValue(false)]
        public bool SMTPSecure { get; set; }

        [XmlAttribute, AddToContext]
        [Category("Email"), DisplayName("Use Authentication"), DefaultValue(false)]
        public bool SMTPUseAuthentication { get; set; }

        [XmlAttribute, AddToContext]
        [Category("Email"), DisplayName("Username")]
        public string SMTPUsername { get; set; }

        [AddToContext]
        [Category("Email"), DisplayName("Password")]
        [TypeConverter(typeof(PasswordStringTypeConverter))]
        [PasswordPropertyText(true)]
        public PasswordString SMTPPassword { get; set; } = new PasswordString();

        [XmlAttribute, AddToContext]
        [Category("Ghostscript"), DisplayName("Ghostscript Path"), Description("The Ghostscript console program (gswin64c.exe).")]
        [Editor("Manager.TypeEditors.FileTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        public string GhostscriptPath { get; set; } = "";

        [XmlAttribute, AddToContext]
        [Category("Ghostscript"), DisplayName("Diagnostics"), Description("Log the arguments and output of Ghostscript."), DefaultValue(false)]
        public bool GhostscriptDiagnostics { get; set; }

        [XmlAttribute, AddToContext]
        [Category("Ghostscript"), DisplayName("Timeout"), Description("Seconds to wait for Ghostscript, 0 or -1 to wait for ever."), DefaultValue(300)]
        public int GhostscriptTimeoutSeconds { get; set; } = 300;

        [XmlAttribute]
        [Category("Service"), DisplayName("Log Level"), DefaultValue(Level.Info)]
        public Level Level { get; set; } = Level.Info;

        [XmlAttribute]
        [Category("Service"), DisplayName("Multi Threaded"), Description("Run jobs of several printers at once."), DefaultValue(false)]
        public bool MultiThreaded { get; set; }

        [XmlAttribute]
        [Category("Service"), DisplayName("Standard Printer Base Port"), Description("The first loopback port given to a new Standard Virtual Printer."), DefaultValue(9101)]
        public int AppDirectBasePort { get; set; } = 9101;

        public void FillContext(Context context)
        {
            foreach (var property in GetType().GetProperties())
            {
                if (property.GetCustomAttribute<AddToContextAttribute>()?.Add == true)
                    context.SetValue("_" + property.Name, property.GetValue(this));
            }
        }

        public override string ToString()
        {
            return "Options";
        }
    }
}
