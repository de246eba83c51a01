using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Manager.UI;
using Microsoft.Win32;

namespace Manager
{
    public static class ElevationManager
    {
        public static bool IsRunAsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>Starts the Manager again as an administrator with the arguments, and closes this one.</summary>
        public static void Elevate(string arguments, IClosable closable)
        {
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, arguments) { Verb = "runas", UseShellExecute = true });
            closable.Close();
        }
    }

    /// <summary>Starts the foreground service at the user's log on, from the Run key.</summary>
    public static class ForegroundServiceStartup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Print Distributor Foreground Service";

        public static bool GetAutoStart()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key?.GetValue(ValueName) != null;
        }

        public static void SetAutoStart(bool autoStart = true)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (autoStart)
                    key.SetValue(ValueName, '"' + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "PrintDistributorForegroundService.exe") + '"');
                else
                    key.DeleteValue(ValueName, false);
            }
        }
    }

    public static class Compatibility
    {
        /// <summary>Version 4 drivers render XPS only, which a virtual printer cannot take raw.</summary>
        public static bool CompatibleDriver(string driverName)
        {
            return !driverName.Split(' ').Last().Equals("v4", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
