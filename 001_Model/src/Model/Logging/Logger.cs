/*
 * Sends log messages to a static list of targets. Each call is checked against the shared minimum
 * Level and can be tagged with a printer name taken from its context. The message is then split
 * into lines, and every line goes to every registered target with its own timestamp and level
 * prefix.
 */
using System;
using System.Collections.Generic;

namespace Model.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Minimum severity that is written; LogMessage drops anything ranked below it.
        /// </summary>
        public static Level Level;
        private static readonly List<ILogTarget> Targets = new List<ILogTarget>();
        /// <summary>
        /// Guards Targets, so targets can be added or removed from any thread while messages are
        /// being written.
        /// </summary>
        private static readonly object LoggerLock = new object();

        public static void AddTarget(ILogTarget logTarget)
        {
            lock (LoggerLock)
            {
                Targets.Add(logTarget);
            }
        }

        public static void RemoveTarget(ILogTarget logTarget)
        {
            lock (LoggerLock)
            {
                Targets.Remove(logTarget);
            }
        }

        public static void LogTrace(string message, Context context = null)
        {
            LogMessage(message, Level.Trace, context);
        }

        public static void LogInfo(string message, Context context = null)
        {
            LogMessage(message, Level.Info, context);
        }

        public static void LogWarning(string message, Context context = null)
        {
            LogMessage(message, Level.Warning, context);
        }

        public static void LogError(string message, Context context = null)
        {
            LogMessage(message, Level.Error, context);
        }
        
        private static void LogMessage(string message, Level level, Context context)
        {
            if (message == null || level < Level)
            {
                return;
            }

            // Only a non-empty string PrinterName in the context is used; for "P1" the tag becomes
            // "<P1> ", otherwise nothing is prefixed.
            var source = context?.GetValue("PrinterName") as string;
            if (!string.IsNullOrEmpty(source))
            {
                source = $"<{source}> ";
            }

            // Empty lines are removed, so "a", NewLine, NewLine, "b" gives two entries, and a
            // message made only of line breaks writes nothing.
            var messages = message.Split(new [] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // One lock spans all lines and targets, so lines from concurrent messages do not
            // interleave within a target.
            lock (LoggerLock)
            {
                LogMessageToTargets(level, messages, source);
            }
        }

        private static void LogMessageToTargets(Level level, string[] messages, string source)
        {
            foreach (var target in Targets)
            {
                LogMessageToTarget(level, target, messages, source);
            }
        }

        private static void LogMessageToTarget(Level level, ILogTarget target, IEnumerable<string> messages, string source)
        {
            foreach (var messageLine in messages)
            {
                var prefixedMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level.ToString()}] {source}{messageLine}";
                target.LogMessage(prefixedMessage);
            }
        }
    }
}
