using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using Model.Actions.Support;
using Model.Properties;

namespace Model.Actions
{
    [DisplayName("PowerShell")]
    [Description("Run a PowerShell script on the print job.")]
    [TabGroup(TabGroup.Execute)]
    public class PowerShellAction : PersistentObject, IAction, ITreeObject, IObjectWithIcon
    {
        [XmlAttribute]
        [Category("Description")]
        [DefaultValue("PowerShell")]
        public string Title { get; set; } = "PowerShell";

        [Category("Settings")]
        [Description("The PowerShell script, it can use the variables $JobInfo, $context and $stream.")]
        [Editor("Manager.TypeEditors.PowerShellEditor.PowerShellTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        public string Code { get; set; } = "";

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon32 => Resources.powershell32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Resources.powershell64;

        public void Run(Context context)
        {
            PowerShellExecutor.RunPowerShell(context, Code);
        }
    }
}
