// Stand-in for Windows PowerShell's host interfaces (System.Management.Automation.Host):
// what a script writes to the host reaches the PSHost's UI that the caller handed in.
namespace System.Management.Automation.Host
{
    using System.Globalization;

    public abstract class PSHost
    {
        public abstract string Name { get; }
        public abstract Version Version { get; }
        public abstract Guid InstanceId { get; }
        public abstract PSHostUserInterface UI { get; }
        public abstract CultureInfo CurrentCulture { get; }
        public abstract CultureInfo CurrentUICulture { get; }
        public abstract void SetShouldExit(int exitCode);
        public abstract void EnterNestedPrompt();
        public abstract void ExitNestedPrompt();
        public abstract void NotifyBeginApplication();
        public abstract void NotifyEndApplication();
    }

    /// <summary>
    /// PowerShell's PSHostUserInterface also makes ReadLine, the Prompt methods, RawUI and
    /// WriteProgress abstract; here only the write methods are declared, so a subclass needs
    /// nothing more.
    /// </summary>
    public abstract class PSHostUserInterface
    {
        public abstract void Write(string value);
        public abstract void WriteLine(string value);
        public abstract void WriteErrorLine(string value);
        public abstract void WriteWarningLine(string message);
        public abstract void WriteVerboseLine(string message);
        public abstract void WriteDebugLine(string message);
    }
}
