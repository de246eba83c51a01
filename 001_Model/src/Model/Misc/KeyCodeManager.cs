using System;
using System.Globalization;
using Microsoft.Win32;

namespace Model
{
    /// <summary>
    /// The licence: a key code checked by the licence server, else a 30 day trial that starts
    /// the first time the product is used.
    /// </summary>
    public class KeyCodeManager
    {
        private const string RegistryPath = @"SOFTWARE\Print Distributor";
        private const int TrialDays = 30;

        public bool IsRegistered()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                var keyCode = key?.GetValue("KeyCode") as string;
                return !string.IsNullOrWhiteSpace(keyCode) && LicenceServer.LicenceServerClient.Validate(keyCode, Environment.MachineName);
            }
        }

        public bool IsTrialActive()
        {
            return DaysLeftInTrial() > 0;
        }

        public int DaysLeftInTrial()
        {
            var daysUsed = (DateTime.Today - GetTrialStart()).Days;
            return Math.Max(0, TrialDays - daysUsed);
        }

        private static DateTime GetTrialStart()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                if (DateTime.TryParseExact(key.GetValue("TrialStart") as string, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                    return start;
                key.SetValue("TrialStart", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return DateTime.Today;
            }
        }
    }
}
