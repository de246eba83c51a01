/*
 * Queries and controls the Windows service named "Print Distributor" through the service control
 * manager. Each call opens its own manager and service handles, and the using blocks release them
 * when the call ends. Waiting and killing work differently: they act on the operating-system
 * process, which is found by its executable name.
 */
using System.Diagnostics;
using System.Linq;

using frogmore.winsvc;
using Enumerations = frogmore.winsvc.Enumerations;
using Flags = frogmore.winsvc.Flags;

using Log = Model.Logging.Logger;

// ReSharper disable InconsistentNaming

namespace Model.ServiceStatus {
    public class WindowsServiceControl : IServiceStatus, IServiceControl {
        // Methods

        public bool IsRunning() {
            using (var controlManager = ServiceControlManager.OpenServiceControlManager()) {
                // Only query rights are requested here, so this handle can read the state but
                // cannot start or stop the service.
                using (var service = controlManager.OpenService("Print Distributor", Flags.SERVICE_ACCESS.SERVICE_QUERY_STATUS)) {
                    var serviceStatus = service.QueryStatus();
                    // Any other state, such as start-pending or stop-pending, gives false.
                    return serviceStatus.dwCurrentState == Enumerations.SERVICE_STATE.SERVICE_RUNNING;
                }
            }
        }

        public bool IsStopped() {
            using (var controlManager = ServiceControlManager.OpenServiceControlManager()) {
                using (var service = controlManager.OpenService("Print Distributor", Flags.SERVICE_ACCESS.SERVICE_QUERY_STATUS)) {
                    var serviceStatus = service.QueryStatus();
                    return serviceStatus.dwCurrentState == Enumerations.SERVICE_STATE.SERVICE_STOPPED;
                }
            }
        }

        /// <summary>
        /// The timeout is in milliseconds. If no matching process exists, the call returns at once,
        /// and it never reports whether the process exited.
        /// </summary>
        public void WaitForStopped(int timeout = 60000) {
            GetServiceProcess()
                ?.WaitForExit(timeout);
        }

        public void Kill() {
            var serviceProcess = GetServiceProcess();
            if (serviceProcess == null) {
                return;
            }
            Log.LogWarning($"Killing process: {serviceProcess.Id}");
            serviceProcess.Kill();
        }

        public void Start() {
            using (var controlManager = ServiceControlManager.OpenServiceControlManager()) {
                using (var service = controlManager.OpenService("Print Distributor", Flags.SERVICE_ACCESS.SERVICE_QUERY_STATUS | Flags.SERVICE_ACCESS.SERVICE_START)) {
                    var serviceStatus = service.QueryStatus();
                    // Start is sent only from the stopped state, so a pending or paused service is
                    // left as it is.
                    if (serviceStatus.dwCurrentState == Enumerations.SERVICE_STATE.SERVICE_STOPPED) {
                        service.Start();
                    }
                }
            }
        }

        public void Stop() {
            using (var controlManager = ServiceControlManager.OpenServiceControlManager()) {
                using (var service = controlManager.OpenService("Print Distributor", Flags.SERVICE_ACCESS.SERVICE_QUERY_STATUS | Flags.SERVICE_ACCESS.SERVICE_STOP)) {
                    var serviceStatus = service.QueryStatus();
                    if (serviceStatus.dwCurrentState == Enumerations.SERVICE_STATE.SERVICE_RUNNING) {
                        // The stop request is sent without waiting for the service to stop.
                        service.Control(Enumerations.SERVICE_CONTROL.STOP);
                    }
                }
            }
        }

        private static Process GetServiceProcess() {
            // If several processes have this name, the first one returned is used.
            return Process.GetProcessesByName("PrintDistributorWindowsService")
                          .FirstOrDefault();
        }

        public string GetServiceName() {
            return "Windows";
        }
    }
}
