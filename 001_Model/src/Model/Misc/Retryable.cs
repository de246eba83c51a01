using System;
using System.Threading;

namespace Model
{
    public static class Retryable
    {
        /// <summary>
        /// Runs the action until it succeeds, at most the given number of times; before each retry
        /// onRetry is told and the delay waited. shouldContinue can end the retries early.
        /// </summary>
        public static void Retry(int times, int delayMilliseconds, Action action, Action onRetry = null, Func<bool> shouldContinue = null)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception)
                {
                    if (attempt >= times || shouldContinue?.Invoke() == false)
                        throw;
                }
                onRetry?.Invoke();
                Thread.Sleep(delayMilliseconds);
            }
        }
    }
}
