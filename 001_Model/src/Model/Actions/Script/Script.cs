using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using Model.ActiveScripting;
using Model.Actions.Support;
using Model.Properties;

namespace Model.Actions.Script
{
    public enum ScriptLanguage
    {
        PowerShell,
        VBScript,
        JScript
    }

    [DisplayName("Script")]
    [Description("Run a PowerShell, VBScript or JScript script on the print job.")]
    [TabGroup(TabGroup.Legacy)]
    public class Script : PersistentObject, IAction, ITreeObject, IObjectWithIcon
    {
        [XmlAttribute]
        [Category("Description")]
        [DefaultValue("Script")]
        public string Title { get; set; } = "Script";

        [XmlAttribute]
        [Category("Settings")]
        [DefaultValue(ScriptLanguage.PowerShell)]
        public ScriptLanguage Language { get; set; }

        [Category("Settings")]
        [Browsable(false)]
        public string Code { get; set; } = "";

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon32 => Resources.script32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Resources.script64;

        public void Run(Context context)
        {
            if (Language == ScriptLanguage.PowerShell)
            {
                PowerShellExecutor.RunPowerShell(context, Code);
                return;
            }

            using (var script = new ActiveScript(Language.ToString()))
            {
                script.AddNamedGlobalItem("JobInfo", new JobInfo(context));
                script.Run(Code);
            }
        }
    }
}
