namespace Model.ServiceStatus;

public class ManagerService : IServiceControl, IServiceStatus
{
    /// <summary>
    /// When set, the factory returns this in-process instance instead of probing for the Windows
    /// service or foreground process.
    /// </summary>
    public static ManagerService Instance { get; set; }
    
    private ApplicationThread _applicationThread;
    private bool _running;

    public ManagerService()
    {
    }

    public bool IsRunning() => _running;

    public bool IsStopped() => !_running;

    public void Kill()
    {
        _applicationThread.Kill();
        _applicationThread = null;
        _running = false;
    }

    public void Start()
    {
        _applicationThread = new ApplicationThread();
        _running = true;
    }

    public void Stop()
    {
        _applicationThread?.Stop();
        _running = false;
        _applicationThread = null; // Delete it and start fresh in case this is going to be run again after being stopped
    }

    /// <summary>
    /// Does not wait; IsStopped turns true as soon as Stop or Kill returns.
    /// </summary>
    public void WaitForStopped(int timeout) { }
    public string GetServiceName() => "Manager";
}
