/*
 * Chooses the service implementation: the in-process ManagerService.Instance when it is set,
 * otherwise a Windows service controller if the service is installed, else the foreground-process
 * controller. Both methods apply the same order, so status and control agree.
 */
namespace Model.ServiceStatus;

public static class ServiceStatusManagerFactory
{
    public static IServiceStatus GetServiceStatusManager()
    {
        if (ManagerService.Instance != null)
            return ManagerService.Instance;
        return WindowsServiceInstaller.IsServiceInstalled() ? new WindowsServiceControl() : new ForegroundServiceControl();
    }

    public static IServiceControl GetServiceControl()
    {
        if (ManagerService.Instance != null)
            return ManagerService.Instance;
        return WindowsServiceInstaller.IsServiceInstalled() ? new WindowsServiceControl() : new ForegroundServiceControl();
    }
}
