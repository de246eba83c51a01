/*
 * Reports whether Windows is a server edition by calling shlwapi's IsOS with the any-server flag.
 */
using System.Runtime.InteropServices;

namespace Model
{
    public class OpSys
    {
        private const int OS_ANYSERVER = 29;
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        public static bool IsWindowsServer()
        {
            return IsOS(OS_ANYSERVER);
        }
    }
}
