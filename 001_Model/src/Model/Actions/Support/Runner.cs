/*
 * Runs a list of children in order against one shared context and checks two context flags before
 * each action: AbortJob ends the run, and SkipNextAction skips one action. An action that
 * implements IRetryableAction with RetryOnFailure set is tried up to MaximumRetries times, with a
 * pause after each failure. Any other action runs once, and its exception propagates and stops the
 * remaining actions.
 */
using Model.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Model.Actions.Support
{
    public static class Runner
    {
        public static void Run(IEnumerable<PersistentObject> children, Context context)
        {
            // Children that are not IAction are passed over silently.
            foreach (var action in children.OfType<IAction>())
            {
                if (context?.GetValue("AbortJob") ?? false)
                {
                    // We must not do anything from now on
                    return;
                }

                if (context?.GetValue("SkipNextAction") ?? false)
                {
                    // Clearing the flag means exactly one action, the one that follows the action
                    // that set it, is skipped.
                    context.SetValue("SkipNextAction", false);
                }
                else
                {
                    if (action is IRetryableAction ra && ra.Retry.RetryOnFailure)
                    {
                        var exceptions = new List<Exception>();
                        bool succeeded = false;
                        // MaximumRetries counts total attempts. With 3, Run is tried at most three
                        // times; each failure, including the last, is followed by a sleep of
                        // TimeBetweenRetries, and then an AggregateException holding three
                        // exceptions is thrown. With 0, no attempt is made and the exception holds
                        // none.
                        for (int retry = 0; retry < ra.Retry.MaximumRetries; retry++)
                        {
                            if (retry > 0) Logger.LogInfo("Retrying action.", context);
                            try
                            {
                                action.Run(context);
                                succeeded = true;
                                break;
                            }
                            catch (Exception ex)
                            {
                                exceptions.Add(ex);
                                Logger.LogError(ex.Message, context);
                            }
                            Logger.LogInfo($"Retrying action in {ra.Retry.TimeBetweenRetries}.", context);
                            Thread.Sleep(ra.Retry.TimeBetweenRetries.TimeSpan());
                        }
                        if (!succeeded) throw new AggregateException($"Retryable action failed after {ra.Retry.MaximumRetries} attempts.", exceptions);
                    }
                    else
                    {
                        action.Run(context);
                    }
                }
            }
        }
    }
}
