using System.Management.Automation.Host;
using Model.Logging;

namespace Model.Actions.Script
{
    /// <summary>
    /// Sends what a PowerShell script writes to the host into the log.
    /// </summary>
    public class LoggingHostUI : PSHostUserInterface
    {
        public override void Write(string value) => Logger.LogInfo(value);

        public override void WriteLine(string value) => Logger.LogInfo(value);

        public override void WriteErrorLine(string value) => Logger.LogError(value);

        public override void WriteWarningLine(string message) => Logger.LogWarning(message);

        public override void WriteVerboseLine(string message) => Logger.LogTrace(message);

        public override void WriteDebugLine(string message) => Logger.LogTrace(message);
    }
}
