/*
 * Declares the Windows print UI entry point in printui.dll, called with a Unicode command line.
 */
using System;
using System.Runtime.InteropServices;

namespace Manager
{
    static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets the caller read the Win32 error code after a call.
        /// </summary>
        [DllImport("printui.dll", EntryPoint = "PrintUIEntryW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void PrintUIEntryW(IntPtr hwnd, IntPtr hinst, string cmdLine, int cmdShow);
    }
}
