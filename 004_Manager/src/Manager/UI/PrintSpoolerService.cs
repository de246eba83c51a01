using System;
using frogmore.winsvc;

namespace Manager.UI
{
    public static class PrintSpoolerService
    {
        /// <summary>
        /// Checks if the print spooler service is running on the local machine.
        /// </summary>
        public static bool IsSpoolerRunning()
        {
            using (var control = ServiceControlManager.OpenServiceControlManager(null, frogmore.winsvc.Flags.SCM_ACCESS.SC_MANAGER_CONNECT))
            {
                // Only query-status access is requested, enough for QueryStatus.
                using (var service = control.OpenService("Spooler", frogmore.winsvc.Flags.SERVICE_ACCESS.SERVICE_QUERY_STATUS))
                {
                    // Pending, paused and stopped states all count as not running; only
                    // SERVICE_RUNNING returns true.
                    return service.QueryStatus().dwCurrentState == frogmore.winsvc.Enumerations.SERVICE_STATE.SERVICE_RUNNING;
                }
            }
        }
    }
}
