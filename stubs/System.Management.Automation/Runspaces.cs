// Stand-in for Windows PowerShell's runspaces (System.Management.Automation.Runspaces): a runspace
// holds the host and the session variables that PowerShell.Invoke hands to PowerShellHelper.
namespace System.Management.Automation.Runspaces
{
    using System.Collections.Generic;
    using System.Management.Automation.Host;

    public class SessionStateVariableEntry
    {
        /// <summary>
        /// The description is ignored here, though PowerShell's entry keeps it.
        /// </summary>
        public SessionStateVariableEntry(string name, object value, string description)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class InitialSessionState
    {
        public List<SessionStateVariableEntry> Variables { get; } = new List<SessionStateVariableEntry>();

        /// <summary>
        /// Empty here; PowerShell's default state loads the built-in commands and providers.
        /// </summary>
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace(PSHost host, InitialSessionState state)
        {
            Host = host;
            State = state;
        }

        internal PSHost Host { get; }
        internal InitialSessionState State { get; }
        internal bool IsOpen { get; private set; }

        public void Open()
        {
            IsOpen = true;
        }

        public void Dispose()
        {
            IsOpen = false;
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(PSHost host, InitialSessionState initialSessionState)
        {
            return new Runspace(host, initialSessionState);
        }
    }
}
