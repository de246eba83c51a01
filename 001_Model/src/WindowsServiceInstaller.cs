/*
 * Installs, removes, starts, stops and queries one Windows service through the frogmore.winsvc
 * wrappers over the service control manager. Each method opens its own manager connection and
 * service handle with the rights that operation asks for, and releases both in using blocks. As a
 * result, no state is shared between calls and they can be made in any order.
 */
using frogmore.winsvc;
using frogmore.winsvc.Enumerations;
using frogmore.winsvc.Flags;
using frogmore.winsvc.Structs;
using System;
using System.Linq;

namespace Model {
  public static class WindowsServiceInstaller {
    /// <summary>
    /// DisplayName equals ServiceName, so the display-name match in IsServiceInstalled finds the
    /// same service that the other methods open by name.
    /// </summary>
    const string ServiceName = "Print Distributor";
    const string DisplayName = ServiceName;

    public static void Uninstall() {
      using (IServiceControlManager sc = ServiceControlManager.OpenServiceControlManager(null, SCM_ACCESS.SC_MANAGER_ALL_ACCESS)) {
        using (IService service = sc.OpenService(ServiceName, SERVICE_ACCESS.STANDARD_RIGHTS_REQUIRED | SERVICE_ACCESS.SERVICE_STOP | SERVICE_ACCESS.SERVICE_QUERY_STATUS)) {
          service.Delete();
        }
      }
    }
    public static bool IsServiceInstalled() {
      using (IServiceControlManager sc = ServiceControlManager.OpenServiceControlManager(null, SCM_ACCESS.SC_MANAGER_ENUMERATE_SERVICE)) {
        var services = sc.EnumServicesStatus(SERVICE_TYPE.SERVICE_WIN32, SERVICE_STATE_FLAGS.SERVICE_STATE_ALL);
        // Lists every Win32 service in any state and compares display names, so only enumerate
        // rights are needed.
        return services.Any(serviceStatus => serviceStatus.DisplayName == DisplayName);
      }
    }

    public static bool IsRunningUnderLocalSystemAccount() {
      using (IServiceControlManager sc = ServiceControlManager.OpenServiceControlManager(null, SCM_ACCESS.SC_MANAGER_CONNECT)) {
        using (IService service = sc.OpenService(ServiceName, SERVICE_ACCESS.SERVICE_QUERY_CONFIG)) {
          QUERY_SERVICE_CONFIG conf = service.QueryConfig();
          // A null start account and the name LocalSystem both count as the local system account;
          // any other account gives false.
          return (conf.ServiceStartName == null || conf.ServiceStartName == "LocalSystem");
        }
      }
    }

    public static void Install(string path) {
      // Quoting keeps a path that contains spaces from being split at the first space when the
      // service manager reads the command line.
      path = '"' + path + '"';
      using (IServiceControlManager sc = ServiceControlManager.OpenServiceControlManager(null, SCM_ACCESS.SC_MANAGER_CREATE_SERVICE)) {
        // Creates an auto-start, own-process service with normal error control. The description is
        // set in a second step through ChangeConfig2, since CreateService takes no description.
        using (IService created_service = sc.CreateService(ServiceName, DisplayName,
          SERVICE_ACCESS.SERVICE_ALL_ACCESS,
          SERVICE_TYPE.SERVICE_WIN32_OWN_PROCESS,
          SERVICE_START_TYPE.SERVICE_AUTO_START,
          SERVICE_ERROR_CONTROL.SERVICE_ERROR_NORMAL,
          path, "", IntPtr.Zero)) {
          SERVICE_DESCRIPTION description;
          description.Description = "Manage and distribute print jobs.";
          created_service.ChangeConfig2(ref description);
        }
      }
    }

    public static void Stop() {
      using (IServiceControlManager sc = ServiceControlManager.OpenServiceControlManager(null, SCM_ACCESS.SC_MANAGER_ALL_ACCESS)) {
        using (IService service = sc.OpenService(ServiceName, SERVICE_ACCESS.SERVICE_STOP)) {
          // Only SERVICE_STOP access is requested for sending the stop control.
          service.Control(SERVICE_CONTROL.SERVICE_CONTROL_STOP);
        }
      }
    }

    public static SERVICE_STATUS Status() {
      using (IServiceControlManager sc = ServiceControlManager.OpenServiceControlManager(null, SCM_ACCESS.SC_MANAGER_CONNECT)) {
        using (IService service = sc.OpenService(ServiceName, SERVICE_ACCESS.SERVICE_QUERY_STATUS)) {
          // Returns a snapshot taken while the handles were open; changes after this call require
          // another query.
          return service.QueryStatus();
        }
      }
    }

    public static void Start() {
      using (IServiceControlManager sc = ServiceControlManager.OpenServiceControlManager(null, SCM_ACCESS.SC_MANAGER_ALL_ACCESS)) {
        using (IService service = sc.OpenService(ServiceName, SERVICE_ACCESS.SERVICE_START)) {
          service.Start();
        }
      }
    }
  }
}
