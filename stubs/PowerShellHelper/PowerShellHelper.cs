// Part of the stand-in for Windows PowerShell (stubs/System.Management.Automation): runs one script
// in real PowerShell. It reads the script and its variables as one JSON line on standard input;
// variables that are objects of the calling process are RemoteObjects, whose member reads, writes
// and calls go back to the caller as JSON lines on standard output, each answered on standard input;
// so do the host writes. Last it sends the output objects and the errors.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class PowerShellHelper
{
    private static readonly TextReader Input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
    private static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

    static void Main()
    {
        Console.SetOut(Console.Error);
        var request = JObject.Parse(Input.ReadLine());
        var state = InitialSessionState.CreateDefault();
        foreach (var variable in request["variables"])
            state.Variables.Add(new SessionStateVariableEntry((string)variable["name"], Decode(variable["value"]), ""));

        var done = new JObject { ["output"] = new JArray(), ["errors"] = new JArray() };
        using (var runspace = RunspaceFactory.CreateRunspace(new RelayHost(), state))
        using (var powerShell = PowerShell.Create())
        {
            runspace.Open();
            powerShell.Runspace = runspace;
            powerShell.AddScript((string)request["script"]);
            try
            {
                foreach (var result in powerShell.Invoke())
                    ((JArray)done["output"]).Add(new JObject { ["value"] = Encode(result), ["types"] = new JArray((IEnumerable<string>)result?.TypeNames ?? Array.Empty<string>()) });
            }
            catch (Exception ex)
            {
                done["fatal"] = ex.GetType().Name + ": " + ex.Message;
            }
            foreach (var error in powerShell.Streams.Error)
                ((JArray)done["errors"]).Add(new JObject
                {
                    ["type"] = error.Exception.GetType().Name,
                    ["message"] = error.Exception.Message,
                    ["line"] = error.InvocationInfo?.ScriptLineNumber ?? 0,
                    ["column"] = error.InvocationInfo?.OffsetInLine ?? 0,
                });
        }
        done["op"] = "done";
        Output.WriteLine(done.ToString(Formatting.None));
    }

    /// <summary>Sends one request to the calling process and returns its answer.</summary>
    internal static object Ask(string op, int? id, string name, params object[] args)
    {
        var message = new JObject { ["op"] = op, ["name"] = name, ["args"] = new JArray(args.Select(Encode)) };
        if (id != null)
            message["id"] = id;
        Output.WriteLine(message.ToString(Formatting.None));
        var reply = JObject.Parse(Input.ReadLine());
        if (reply["error"] != null)
            throw new RuntimeException((string)reply["error"]);
        return (bool?)reply["void"] == true ? System.Management.Automation.Internal.AutomationNull.Value : Decode(reply["value"]);
    }

    private static JToken Encode(object value)
    {
        if (value is PSObject psObject)
            value = psObject.BaseObject;
        if (value == null)
            return JValue.CreateNull();
        if (value is RemoteObject remote)
            return new JObject { ["ref"] = remote.Id };
        var type = value.GetType();
        if (type.IsPrimitive || value is string || value is decimal || value is DateTime)
            return new JObject { ["t"] = type.FullName, ["v"] = JToken.FromObject(value) };
        // Other objects come back as their ToString text, where Windows PowerShell returns the
        // objects themselves.
        return new JObject { ["t"] = typeof(string).FullName, ["v"] = value.ToString() };
    }

    private static object Decode(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null)
            return null;
        if (token["ref"] != null)
            return new RemoteObject((int)token["ref"], (string)token["t"]);
        return token["v"].ToObject(Type.GetType((string)token["t"]));
    }
}

/// <summary>An object of the calling process, reached member by member.</summary>
class RemoteObject : DynamicObject
{
    public RemoteObject(int id, string typeName)
    {
        Id = id;
        TypeName = typeName;
    }

    public int Id { get; }
    public string TypeName { get; }

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        result = PowerShellHelper.Ask("get", Id, binder.Name);
        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        PowerShellHelper.Ask("set", Id, binder.Name, value);
        return true;
    }

    public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
    {
        result = PowerShellHelper.Ask("call", Id, binder.Name, args);
        return true;
    }

    public override string ToString()
    {
        return (string)PowerShellHelper.Ask("call", Id, "ToString");
    }
}

/// <summary>Hands what the script writes to the host on to the caller's host.</summary>
class RelayHost : PSHost
{
    private readonly RelayHostUI _ui = new RelayHostUI();
    public override string Name => "Print Distributor PowerShell Host";
    public override Version Version => new Version(1, 0);
    public override Guid InstanceId { get; } = Guid.NewGuid();
    public override PSHostUserInterface UI => _ui;
    public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
    public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
    public override void SetShouldExit(int exitCode) { }
    public override void EnterNestedPrompt() { }
    public override void ExitNestedPrompt() { }
    public override void NotifyBeginApplication() { }
    public override void NotifyEndApplication() { }
}

class RelayHostUI : PSHostUserInterface
{
    private static void Relay(string name, string text) => PowerShellHelper.Ask("host", null, name, text);
    public override void Write(string value) => Relay("Write", value);
    /// <summary>
    /// The colours are dropped, where a host given to Windows PowerShell receives them.
    /// </summary>
    public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => Relay("Write", value);
    public override void WriteLine(string value) => Relay("WriteLine", value);
    public override void WriteErrorLine(string value) => Relay("WriteErrorLine", value);
    public override void WriteWarningLine(string message) => Relay("WriteWarningLine", message);
    public override void WriteVerboseLine(string message) => Relay("WriteVerboseLine", message);
    public override void WriteDebugLine(string message) => Relay("WriteDebugLine", message);
    /// <summary>
    /// Progress records are dropped, where a host given to Windows PowerShell receives them.
    /// </summary>
    public override void WriteProgress(long sourceId, ProgressRecord record) { }
    public override PSHostRawUserInterface RawUI => null;
    public override string ReadLine() => throw new NotSupportedException("A script run by Print Distributor cannot read input.");
    public override System.Security.SecureString ReadLineAsSecureString() => throw new NotSupportedException("A script run by Print Distributor cannot read input.");
    public override Dictionary<string, PSObject> Prompt(string caption, string message, System.Collections.ObjectModel.Collection<FieldDescription> descriptions) => throw new NotSupportedException("A script run by Print Distributor cannot prompt.");
    public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName) => throw new NotSupportedException("A script run by Print Distributor cannot prompt.");
    public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options) => throw new NotSupportedException("A script run by Print Distributor cannot prompt.");
    public override int PromptForChoice(string caption, string descriptions, System.Collections.ObjectModel.Collection<ChoiceDescription> choices, int defaultChoice) => throw new NotSupportedException("A script run by Print Distributor cannot prompt.");
}
