/*
 * Runs print jobs through a queue's action tree and drives the waitable actions inside it. The
 * constructor gathers every IWaitableAction in the tree and, if any exist, starts a thread. That
 * thread sleeps until the smallest pending wait time, then calls that action's TimeoutRun. Run
 * executes the Before actions, the children and the After actions for one job, then wakes the
 * thread so it recomputes its timeout. Both paths take the shared semaphore passed in by the
 * queue.
 */
using Model.Actions.Support;
using Model.Logging;
using Model.Triggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Model.Queues
{
    // Internal class to handle waitables - i.e. those actions that need to run asynchronously
    // on a virtual queue
    internal class WaitablesRunner
    {
        /// <summary>
        /// The queue's own child list, not a copy; Run executes it.
        /// </summary>
        private readonly List<PersistentObject> _children;
        private readonly SemaphoreSlim _semaphore;
        private readonly Configuration _configuration;
        private readonly AutoResetEvent _resetTimeoutEvent = new AutoResetEvent(false);
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private readonly List<IWaitableAction> _waitables = new List<IWaitableAction>();

        public WaitablesRunner(SemaphoreSlim semaphore, List<PersistentObject> children, Configuration configuration)
        {
            _semaphore = semaphore;
            _children = children;
            _configuration = configuration;
            // Waitables are collected once here, so actions added to the tree later are not timed.
            InitialiseWaitables(_children);
            if (_waitables.Count > 0)
            {
                var thread = new Thread(ThreadStart);
                thread.Start();
            }
            
        }

        private void InitialiseWaitables(IEnumerable<PersistentObject> children)
        {
            // Also find all child items for IWaitableActions
            foreach (var child in children)
            {
                // An object can be both waitable and a parent; both checks run, and nesting is
                // followed to any depth.
                if (child is IWaitableAction waitable)
                {
                    _waitables.Add(waitable);
                }
                if (child is IParent parent)
                {
                    InitialiseWaitables(parent.Children);
                }
            }
        }

        private void ThreadStart()
        {
            // This thread is only initiated if there is at least one waitable
            // It wakes up when either there is a new waitable added to the printer
            // (in case it has the shortest remaining time) OR when a waitable has
            // timed out (in case there are remaining waitables that need handling OR to
            // reset the timeout state)
            while (true)
            {
                var resetHandle = new WaitHandle[] { _stopEvent, _resetTimeoutEvent };
                var timeout = GetTimeout();
                // A zero wait time runs the timeout at once and loops without waiting or checking
                // the stop event.
                if (timeout == 0)
                {
                    TimeoutRun();
                    continue;
                }
                // GetTimeout yields -1 when nothing is pending, which WaitAny treats as infinite;
                // wait times -1, 500 and 200 give 200 ms.
                var handle = WaitHandle.WaitAny(resetHandle, timeout);
                switch (handle)
                {
                    case 0: // stopEvent
                        return;
                    case 1: // reset
                        // A reset just loops so the timeout is recomputed after a job may have
                        // changed it.
                        break;
                    case WaitHandle.WaitTimeout:
                        TimeoutRun();
                        break;
                    default:
                        throw new ArgumentException("WaitablesRunner::ThreadStart");
                }
            }
        }

        private void TimeoutRun()
        {
            _semaphore.Wait();
            try
            {
                // Wait times are read again under the semaphore, skipping -1, so the action chosen
                // has the smallest time at this moment.
                var w = _waitables.Where(waitable => waitable.GetWaitTime() != -1).OrderBy(waitable => waitable.GetWaitTime()).ToList().FirstOrDefault();

                if (w == null)
                {
                    return;
                }

                w.TimeoutRun();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private int GetTimeout()
        {
            return _waitables.Select(w => w.GetWaitTime()).Where(to => to != -1).DefaultIfEmpty(-1)
                .Min();
        }

        public void Stop()
        {
            // Ends only the timer thread; a job already inside Run finishes normally.
            _stopEvent.Set();
        }

        public void Run(Context context, Stream stream, string portName)
        {
            _semaphore.Wait();
            try
            {
                // The temporary file is written only if some action reads the path.
                var lazyPrintFilePath = GetLazyPrintFilePath(stream);
                context.SetValue("printfilepath", "pf", lazyPrintFilePath);
                context.SetValue("_stream", stream);
                context.SetValue("now", DateTime.Now);
                context.SetValue("portname", portName);
                try
                {
                    // The timer is woken only when all three stages succeed; otherwise the
                    // exception is logged with the job context.
                    _configuration.Options.Before.Run(context);
                    Runner.Run(_children, context);
                    _configuration.Options.After.Run(context);
                    _resetTimeoutEvent.Set();
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message, context);
                }
                finally
                {
                    // Delete the printfile if it has been created
                    if (lazyPrintFilePath.IsValueCreated)
                    {
                        Logger.LogInfo("Deleting PrintFilePath temporary file", context);
                        File.Delete(lazyPrintFilePath.Value);
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private static Lazy<string> GetLazyPrintFilePath(Stream stream)
        {
            return new Lazy<string>(() =>
            {
                Logger.LogInfo("Writing PrintFilePath temporary file");
                // GetTempFileName creates an empty file, which OpenWrite then fills.
                var printFilePath = Path.GetTempFileName();
                using (var fs = File.OpenWrite(printFilePath))
                {
                    // Rewinds first because earlier actions may have read the stream, so the
                    // stream must be seekable.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(fs);
                    return printFilePath;
                }
            });
        }
    }
}
