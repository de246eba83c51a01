using System.Threading;

namespace Model.ServiceStatus;

/// <summary>Set to stop the service running in this session.</summary>
public class ShutdownServiceEvent : EventWaitHandle
{
    public ShutdownServiceEvent() : base(false, EventResetMode.ManualReset, @"Local\com.printdistributor.shutdown")
    {
    }
}

/// <summary>Set to stop the service whatever session it runs in.</summary>
public class GlobalShutdownServiceEvent : EventWaitHandle
{
    public GlobalShutdownServiceEvent() : base(false, EventResetMode.ManualReset, @"Global\com.printdistributor.shutdown")
    {
    }
}

/// <summary>Set by the service once it has started.</summary>
public class ServiceStartedEvent : EventWaitHandle
{
    public ServiceStartedEvent() : base(false, EventResetMode.ManualReset, @"Global\com.printdistributor.started")
    {
    }
}

/// <summary>Set by the service once it has stopped.</summary>
public class ServiceStoppedEvent : EventWaitHandle
{
    public ServiceStoppedEvent() : base(false, EventResetMode.ManualReset, @"Global\com.printdistributor.stopped")
    {
    }
}
