/*
 * Runs the service's main work on its own thread in a loop: check the licence, load the
 * configuration and start all of it, then block until a local or global shutdown event is
 * signalled or the trial time runs out. A timeout stops everything and goes round again, so the
 * trial is checked once more before restarting. A shutdown signal or a failure while starting ends
 * the loop. Started and stopped events are raised around the loop, and OnStopAction is invoked
 * asynchronously after it ends.
 */
namespace Model;

using System;
using System.Diagnostics;
using System.Threading;
using Model.Logging;
using Model.ServiceStatus;

public class ApplicationThread
{
    private readonly Thread _thread;
    private readonly ShutdownServiceEvent _shutdownEvent = new();
    private readonly GlobalShutdownServiceEvent _globalShutdownServiceEvent = new();
    /// <summary>
    /// Volatile because Stop, Kill and Run write it on different threads while the loop reads it on
    /// the worker thread.
    /// </summary>
    private volatile bool _continue = true;
    public Action? OnStopAction;

    public ApplicationThread()
    {
        // The thread starts inside the constructor. It is a background thread only when a
        // ManagerService instance exists, so only then does it not keep the process alive.
        _thread = new Thread(ThreadProc)
        {
            Name = "Main Application Thread",
            IsBackground = ManagerService.Instance != null
        };
        _thread.Start();
    }

    private void ThreadProc()
    {
        using (var startedEvent = new ServiceStartedEvent())
            startedEvent.Set();

        if (ManagerService.Instance == null)
        {
            Logger.AddTarget(new FileLogger(Paths.ServiceLogFile));
            Logger.AddTarget(new PipeLogger());
        }

        Logger.LogInfo(GetServiceName() + " service starting.");
        while (_continue)
        {
            var keyCodeManager = new KeyCodeManager();
            // Runs before every start, including restarts after a timeout, so an expired
            // unregistered trial ends the loop before anything is started.
            if (!keyCodeManager.IsRegistered() && !keyCodeManager.IsTrialActive())
            {
                Logger.LogError("Trial has expired, unable to start printers");
                break;
            }

            Run();
        }

        using (var stoppedEvent = new ServiceStoppedEvent())
            stoppedEvent.Set();
        OnStopAction?.BeginInvoke(OnStopAction.EndInvoke, null);
        Logger.LogInfo(GetServiceName() + " service stopped.");
    }

    private void Run()
    {
        try
        {
            var keyCodeManager = new KeyCodeManager();
            // If registered, the wait is infinite. Otherwise it waits until midnight that many
            // days ahead: 3 days left at 10:00 gives 2 days 14 hours. WaitAny rejects timeouts
            // above int.MaxValue milliseconds, hence the clamp. InfiniteTimeSpan is -1 ms and
            // passes through unchanged.
            var trialTimeSpan = keyCodeManager.IsRegistered() ? Timeout.InfiniteTimeSpan : DateTime.Today.AddDays(keyCodeManager.DaysLeftInTrial()) - DateTime.Now;
            if (trialTimeSpan.TotalMilliseconds > int.MaxValue)
                trialTimeSpan = TimeSpan.FromMilliseconds(int.MaxValue);

            var configuration = Configuration.Load();
            var maxConcurrent = configuration.Options.MultiThreaded ? Math.Max(Environment.ProcessorCount - 1, 1) : 1;
            Logger.LogTrace($"Starting with {maxConcurrent} thread limit.");
            var threadSemaphore = new SemaphoreSlim(maxConcurrent);
            configuration.StartAll(threadSemaphore);

            var waitHandles = new WaitHandle[] { _shutdownEvent, _globalShutdownServiceEvent };
            // Returns 0 for the local event, 1 for the global one, and WaitTimeout when the span
            // (or the clamped limit) elapses.
            var index = WaitHandle.WaitAny(waitHandles, trialTimeSpan);
            if (index == WaitHandle.WaitTimeout && !keyCodeManager.IsTrialActive() && !keyCodeManager.IsRegistered())
                Logger.LogWarning("Trial has expired, shutting down service.");
            configuration.StopAll();
            // Only a timeout keeps the loop going. A clamped timeout on a long trial therefore
            // just stops and restarts everything.
            _continue = index == WaitHandle.WaitTimeout;
        }
        catch (ThreadAbortException)
        {
            Logger.LogInfo("Application thread aborted");
        }
        catch (Exception ex)
        {
            Logger.LogError(GetServiceName() + " service failed to start");
            Logger.LogError(ex.Message);
            // A load or start failure ends the loop instead of retrying.
            _continue = false;
        }
    }

    public void Stop()
    {
        _continue = false;
        _shutdownEvent.Set();
        _thread.Join();
        // Runs only after the worker has exited, so the local event is left unsignalled.
        _shutdownEvent.Reset();
    }

    private string GetServiceName()
    {
        if (ManagerService.Instance != null)
            return "Manager";
        // The process name decides between the two non-manager labels.
        return Process.GetCurrentProcess().ProcessName.Contains("Windows") ? "Windows" : "Foreground";
    }

    public void Kill()
    {
        _thread?.Abort();
        _continue = false;
        _shutdownEvent?.Set();
    }
}
