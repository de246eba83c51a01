/*
 * Runs an action while holding a mutex. It waits in ten-second rounds and logs a trace message
 * after each timeout, then releases the mutex only if this call acquired it.
 */
using System;
using System.Threading;
using Model.Logging;

namespace Model
{
    public static class MutexExtensions
    {
        public static void Do(this Mutex mutex, Action action)
        {
            bool acquired = false;

            try
            {
                try
                {
                    while (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                        Logger.LogTrace("Timeout trying to acquire mutex, will try again.");
                    
                    acquired = true;
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still handed to this thread, so it counts as acquired
                    // and must be released after the action.
                    acquired = true;
                }

                action();
            }
            finally
            {
                if (acquired)
                    mutex.ReleaseMutex();
            }
        }
    }
}
