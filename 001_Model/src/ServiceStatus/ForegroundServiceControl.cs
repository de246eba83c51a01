/*
 * Controls the service when it runs as a plain process rather than a Windows service, finding it
 * by process name. Status checks ask only whether any such process exists. Start launches the
 * executable that sits beside the executing assembly, without activating its window. Stop only
 * signals two shutdown events and returns at once, so callers that need the process gone follow it
 * with WaitForStopped and, if processes remain, Kill.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Model.Logging;

namespace Model.ServiceStatus;

public class ForegroundServiceControl : IServiceStatus, IServiceControl
{
    public bool IsRunning()
    {
        return GetProcesses().Any();
    }

    public bool IsStopped() => !IsRunning();

    private static IEnumerable<Process> GetProcesses() => Process.GetProcessesByName("PrintDistributorForegroundService");

    public void WaitForStopped(int timeout = 60000)
    {
        // Each process gets its own task waiting up to timeout, and WaitAll is bounded by the same
        // timeout. The call returns after about that long even if processes are still alive, and
        // it raises no error in that case.
        Task.WaitAll(GetProcesses().Select(p =>
            Task.Factory.StartNew(() => { p.WaitForExit(timeout); })).ToArray(), timeout);
    }

    public void Kill()
    {
        foreach (var process in GetProcesses())
        {
            Logger.LogWarning($"Killing process {process.Id}");
            process.Kill();
        }
    }

    public void Start()
    {
        var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        var filepath = Path.Combine(location, "PrintDistributorForegroundService.exe");
        var startInfo = new STARTUPINFO
        {
            cb = Marshal.SizeOf(typeof(STARTUPINFO)),
            dwFlags = (uint) EStartupInfoFlags.STARTF_USESHOWWINDOW,
            wShowWindow = (uint) EShowWindowCommand.SW_SHOWNOACTIVATE
        };
        // CreateProcess returns zero on failure. The parameterless Win32Exception then reports the
        // last Win32 error.
        if (NativeMethods.CreateProcess(
                filepath,
                filepath,
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                0,
                IntPtr.Zero,
                null,
                ref startInfo,
                out var childProcessInformation) == 0)
        {
            throw new Win32Exception();
        }

        // The child is not tracked here, so both handles are closed right away. Closing them does
        // not end the child process.
        NativeMethods.CloseHandle(childProcessInformation.hProcess);
        NativeMethods.CloseHandle(childProcessInformation.hThread);
    }

    public void Stop()
    {
        // Both the local and the global shutdown events are set, each disposed straight after
        // signalling.
        using (var shutdownEvent = new ShutdownServiceEvent())
        { 
            shutdownEvent.Set();
        }
        using (var shutdownEvent = new GlobalShutdownServiceEvent())
        {
            shutdownEvent.Set();
        }
    }

    public string GetServiceName() => "Foreground";

}
