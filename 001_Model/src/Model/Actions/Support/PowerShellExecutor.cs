/*
 * Runs PowerShell script text inside a fresh runspace whose session exposes the job's context, its
 * _stream value and a JobInfo wrapper as the variables $context, $stream and $JobInfo. The public
 * entry adds one diagnostic: when the PowerShell assembly cannot be loaded, it logs that Windows
 * Management Framework is needed and rethrows. Non-terminating script errors are logged with their
 * script position, and the pipeline output is returned to the caller.
 */
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Model.Logging;

namespace Model.Actions.Support
{
    public static class PowerShellExecutor
    {
        public static Collection<PSObject> RunPowerShell(Context context, string code)
        {
            try
            {
                return RunPowerShellEx(context, code);
            }
            catch (System.IO.FileNotFoundException ex) when (ex.FileName.StartsWith("System.Management.Automation"))
            {
                // Only a missing System.Management.Automation assembly gets this extra message,
                // and the original exception is still rethrown.
                Logger.LogError("Windows Management Framework is required to run PowerShell scripts.", context);
                throw;
            }
        }


        private static Collection<PSObject> RunPowerShellEx(Context context, string code)
        {
            // Construct the rest of the session state
            var host = new Script.Host();
            var scriptState = InitialSessionState.CreateDefault();
            scriptState.Variables.Add(new SessionStateVariableEntry("context", context, ""));
            // The stream object itself is bound to $stream, so a script that reads it moves the
            // same stream other actions use.
            scriptState.Variables.Add(new SessionStateVariableEntry("stream", context.GetValue("_stream"), ""));
            scriptState.Variables.Add(new SessionStateVariableEntry("JobInfo", new Script.JobInfo(context), ""));

            // Create a PowerShell runspace with our session state
            using (Runspace runspace = RunspaceFactory.CreateRunspace(host, scriptState))
            using (PowerShell powerShell = PowerShell.Create())
            {
                // The runspace is opened before it is assigned and the script invoked. Both it and
                // the PowerShell instance are disposed when the method returns.
                runspace.Open();
                powerShell.Runspace = runspace;

                // Load the script
                powerShell.AddScript(code);

                // Execute the script
                var output = powerShell.Invoke();

                // Output any errors
                foreach (var error in powerShell.Streams.Error.ReadAll())
                {
                    // Errors written to the error stream do not stop the call. Each is only logged
                    // with its exception type, line and column, and the output is still returned.
                    Logger.LogError(error.Exception.GetType().Name + " in line " + error.InvocationInfo.ScriptLineNumber.ToString() +
                        " column " + error.InvocationInfo.OffsetInLine.ToString() + " of PowerShell script.", context);
                }

                return output;
            }
        }

    }
}
