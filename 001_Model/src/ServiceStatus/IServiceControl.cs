/*
 * Declares how callers query a service's state and start, stop, kill or await it.
 */
namespace Model.ServiceStatus;

public interface IServiceStatus
{
    bool IsRunning();
    bool IsStopped();
    string GetServiceName();
}

public interface IServiceControl
{
    void Start();
    void Stop();
    void Kill();
    void WaitForStopped(int timeout = 60000);
}
