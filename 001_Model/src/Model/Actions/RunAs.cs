using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml.Serialization;
using Model.Actions.Support;
using Model.Properties;

namespace Model.Actions
{
    [DisplayName("Run As")]
    [Description("Run the child actions as another Windows user.")]
    [TabGroup(TabGroup.Advanced)]
    public class RunAs : PersistentObject, IAction, IParent, ITreeObject, IObjectWithIcon
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [XmlAttribute]
        [Category("Description")]
        public string Title
        {
            get => "Run As " + (string.IsNullOrEmpty(Domain) ? UserName : Domain + "\\" + UserName);
            set { }
        }

        [XmlAttribute]
        [Category("Settings")]
        [DisplayName("User Name")]
        public string UserName { get; set; }

        [XmlAttribute]
        [Category("Settings")]
        public string Domain { get; set; }

        [Category("Settings")]
        [Browsable(false)]
        public PasswordString Password { get; set; } = new PasswordString();

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon32 => Resources.runas32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Resources.runas64;

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; } = new List<PersistentObject>();

        [Browsable(false)]
        public bool FixedChildren => false;

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        public void Run(Context context)
        {
            if (NativeMethods.LogonUser(UserName, Domain, Password?.Password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out var token) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                using (var identity = new WindowsIdentity(token))
                using (identity.Impersonate())
                {
                    Runner.Run(Children, context);
                }
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }
        }
    }
}
