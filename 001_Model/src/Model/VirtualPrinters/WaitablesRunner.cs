/*
 * Runs a port's action tree for each print job and drives timed actions. The constructor collects
 * every IWaitableAction among the children, recursively, and starts a dedicated thread only if any
 * exist. That thread waits for the smallest wait time reported, then calls TimeoutRun on the
 * action with that time; it waits again when a job completes and exits on Stop. Run and TimeoutRun
 * both hold the lock passed in, so job handling and timeouts never overlap for ports that share
 * it. Run sets context values, runs the Before actions, the children and the After actions, and
 * deletes the temporary print file if one was written.
 */
using Model.Actions.Support;
using Model.Logging;
using Model.Triggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Templates;

namespace Model.VirtualPrinters
{
    internal class WaitablesRunner
    {
        private readonly List<PersistentObject> _children;
        private readonly object _lock;
        private readonly Configuration _configuration;

        /// <summary>
        /// Auto-reset event set after each successful job so the thread recomputes its timeout.
        /// </summary>
        private readonly AutoResetEvent _resetTimeoutEvent = new AutoResetEvent(false);
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private readonly List<IWaitableAction> _waitables = new List<IWaitableAction>();

        public WaitablesRunner(object lck, List<PersistentObject> children, Configuration configuration)
        {
            // Without a shared lock object, this runner only serialises its own work.
            _lock = lck ?? new object();
            _children = children;
            _configuration = configuration;
            // Waitable actions are collected once here; actions added later are not tracked.
            InitialiseWaitables(_children);
            if (_waitables.Count > 0)
            {
                var thread = new Thread(ThreadStart);
                thread.Start();
            }
        }

        private void InitialiseWaitables(IEnumerable<PersistentObject> children)
        {
            foreach (var child in children)
            {
                var waitable = child as IWaitableAction;
                if (waitable != null)
                {
                    _waitables.Add(waitable);
                }
                var parent = child as IParent;
                if (parent != null)
                {
                    InitialiseWaitables(parent.Children);
                }
            }
        }

        private void ThreadStart()
        {
            while (true)
            {
                var waitHandles = new WaitHandle[] { _stopEvent, _resetTimeoutEvent };
                // A timeout of 0 runs the due action at once and loops without waiting; -1 makes
                // WaitAny wait until Stop or the next job.
                var timeout = GetTimeout();
                if (timeout == 0)
                {
                    TimeoutRun();
                    continue;
                }
                // Returns the index of the signalled handle, or WaitHandle.WaitTimeout when the
                // timeout expires first.
                var index = WaitHandle.WaitAny(waitHandles, timeout);
                switch (index)
                {
                    case 0: // Stop event
                        return;
                    case 1: // Reset timeout
                        continue;
                    case 2:
                        throw new ArgumentException("WaitablesRunner::ThreadStart");
                    case WaitHandle.WaitTimeout: // TimeoutRun when WaitHandle.WaitAny timed out.
                        TimeoutRun();
                        break;
                }
            }

        }

        private void TimeoutRun()
        {
            lock (_lock)
            {
                // Picks the action with the smallest wait time, skipping actions that report -1.
                var next = _waitables.Where(waitable => waitable.GetWaitTime() != -1).OrderBy(waitable => waitable.GetWaitTime()).ToList().FirstOrDefault();
                if (next == null)
                {
                    return;
                }
                next.TimeoutRun();
            }
        }

        private int GetTimeout()
        {
            // DefaultIfEmpty(-1) keeps Min from throwing on an empty list; wait times {200, -1,
            // 50} give 50, and {-1, -1} give -1.
            return _waitables.Select(w => w.GetWaitTime()).Where(to => to != -1).DefaultIfEmpty(-1).Min();
        }

        public void Stop()
        {
            // Only signals the thread; it does not wait for the thread to exit.
            _stopEvent.Set();
        }

        public void Run(IContext context, Stream stream, string portName)
        {
            lock (_lock)
            {
                // Lazy, so the temporary file is written only if some action reads the
                // printfilepath value.
                var printFilePathLazy = GetLazyPrintFilePath(stream);
                context.SetValue("printfilepath", "pf", printFilePathLazy);
                context.SetValue("_stream", stream);
                context.SetValue("now", DateTime.Now);
                context.SetValue("portname", portName);
                try
                {
                    _configuration.Options.Before.Run(context);
                    Runner.Run(_children, context);
                    _configuration.Options.After.Run(context);
                    // The timeout is recomputed only after a job that completed without an
                    // exception.
                    _resetTimeoutEvent.Set();
                }
                catch (Exception e)
                {
                    // Errors are logged and not rethrown, so the calling port carries on with its
                    // next job.
                    Logger.LogError(e.Message, context);
                }
                finally
                {
                    // The temporary file is deleted only if an action caused it to be created.
                    if (printFilePathLazy.IsValueCreated)
                    {
                        Logger.LogInfo("Deleting PrintFilePath temporary file", context);
                        File.Delete(printFilePathLazy.Value);
                    }
                }
            }
        }

        private static Lazy<string> GetLazyPrintFilePath(Stream stream)
        {
            return new Lazy<string>(() =>
            {
                Logger.LogInfo("Writing PrintFilePath temporary file", null);
                var printFilePath = Path.GetTempFileName();
                using (var printFile = File.OpenWrite(printFilePath))
                {
                    // Seeks to the start so the whole job is copied, whatever the current stream
                    // position.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(printFile);
                    return printFilePath;
                }
            });
        }
    }
}
