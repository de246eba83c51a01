// Stand-in for Windows PowerShell (System.Management.Automation), which Mono cannot load.
// PowerShell.Invoke runs the script for real in PowerShellHelper (a .NET program built on the
// Microsoft.PowerShell.SDK package, in the powershell folder beside this assembly). The session
// variables are handed over as live references: what the script reads, sets or calls on them, and
// what it writes to the host, is carried out here on the caller's own objects while it runs.
namespace System.Management.Automation
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management.Automation.Runspaces;
    using System.Reflection;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class PSObject
    {
        /// <summary>
        /// PowerShell's PSObject has no constructor that takes type names; here TypeNames is filled
        /// from the list the helper sends with each output value.
        /// </summary>
        public PSObject(object baseObject, IEnumerable<string> typeNames)
        {
            BaseObject = baseObject;
            TypeNames = new Collection<string>(typeNames.ToList());
        }

        public object BaseObject { get; }
        public Collection<string> TypeNames { get; }

        public override string ToString()
        {
            return BaseObject?.ToString() ?? "";
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class InvocationInfo
    {
        public int ScriptLineNumber { get; internal set; }
        public int OffsetInLine { get; internal set; }
    }

    public class ErrorRecord
    {
        public Exception Exception { get; internal set; }
        public InvocationInfo InvocationInfo { get; internal set; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public class PSDataCollection<T> : Collection<T>
    {
        public Collection<T> ReadAll()
        {
            var all = new Collection<T>(this.ToList());
            Clear();
            return all;
        }
    }

    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PowerShell : IDisposable
    {
        private readonly List<string> _scripts = new List<string>();
        private readonly List<object> _objects = new List<object>();

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            _scripts.Add(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            // PowerShell creates a default runspace when none is set; this stub throws instead
            // unless a runspace was assigned and opened.
            if (Runspace == null || !Runspace.IsOpen)
                throw new InvalidOperationException("The runspace is not open.");

            var helper = Path.Combine(Path.GetDirectoryName(new Uri(typeof(PowerShell).Assembly.CodeBase).LocalPath), "powershell", "PowerShellHelper.dll");
            var startInfo = new ProcessStartInfo("dotnet", "\"" + helper + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (var process = Process.Start(startInfo))
            {
                var errorText = process.StandardError.ReadToEndAsync();
                var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                // Values cross as JSON: primitives, strings, decimals and DateTimes by value,
                // enums as their name string, and any other object as an index into _objects that
                // later requests refer back to.
                var variables = Runspace.State.Variables.Select(v => new JObject { ["name"] = v.Name, ["value"] = Encode(v.Value) });
                input.WriteLine(new JObject { ["script"] = string.Join(Environment.NewLine, _scripts), ["variables"] = new JArray(variables) }.ToString(Formatting.None));

                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    if ((string)message["op"] == "done")
                    {
                        input.Close();
                        process.WaitForExit();
                        return Done(message);
                    }
                    JObject reply;
                    try
                    {
                        reply = new JObject { ["value"] = Encode(Perform(message, out var isVoid)), ["void"] = isVoid };
                    }
                    catch (Exception ex)
                    {
                        // A failing member access goes back to the helper as error text rather
                        // than being thrown here.
                        reply = new JObject { ["error"] = (ex.InnerException ?? ex).Message };
                    }
                    input.WriteLine(reply.ToString(Formatting.None));
                }
                process.WaitForExit();
                throw new RuntimeException("PowerShell ended without a result: " + errorText.Result);
            }
        }

        private Collection<PSObject> Done(JObject message)
        {
            foreach (var error in message["errors"])
            {
                Streams.Error.Add(new ErrorRecord
                {
                    Exception = new RuntimeException((string)error["type"] + ": " + (string)error["message"]),
                    InvocationInfo = new InvocationInfo { ScriptLineNumber = (int)error["line"], OffsetInLine = (int)error["column"] }
                });
            }
            if (message["fatal"] != null)
                throw new RuntimeException((string)message["fatal"]);
            return new Collection<PSObject>(message["output"]
                .Select(o => new PSObject(Decode(o["value"]), o["types"].Values<string>()))
                .ToList());
        }

        private object Perform(JObject message, out bool isVoid)
        {
            isVoid = false;
            var name = (string)message["name"];
            var args = (message["args"] ?? new JArray()).Select(Decode).ToArray();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            var op = (string)message["op"];
            var target = op == "host" ? Runspace.Host.UI : _objects[(int)message["id"]];
            var type = target.GetType();
            switch (op)
            {
                case "get":
                    var getProperty = type.GetProperty(name, flags);
                    if (getProperty != null)
                        return getProperty.GetValue(target);
                    return (type.GetField(name, flags) ?? throw new MissingMemberException(type.Name, name)).GetValue(target);
                case "set":
                    var setProperty = type.GetProperty(name, flags);
                    if (setProperty != null)
                        setProperty.SetValue(target, Convert(args[0], setProperty.PropertyType));
                    else
                    {
                        var field = type.GetField(name, flags) ?? throw new MissingMemberException(type.Name, name);
                        field.SetValue(target, Convert(args[0], field.FieldType));
                    }
                    return null;
                default:
                    // Overloads are chosen by argument count alone, fewest unused optional
                    // parameters first, not by PowerShell's type-based binding.
                    var method = type.GetMethods(flags)
                                     .Where(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                                     .Where(m => args.Length <= m.GetParameters().Length && args.Length >= m.GetParameters().Count(p => !p.IsOptional))
                                     .OrderBy(m => m.GetParameters().Length - args.Length)
                                     .FirstOrDefault() ?? throw new MissingMethodException(type.Name, name);
                    isVoid = method.ReturnType == typeof(void);
                    var parameters = method.GetParameters();
                    var values = parameters.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
                    return method.Invoke(target, values);
            }
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return Enum.Parse(type, value.ToString(), true);
            return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }

        private JToken Encode(object value)
        {
            if (value == null)
                return JValue.CreateNull();
            var type = value.GetType();
            if (type.IsEnum)
                return new JObject { ["t"] = typeof(string).FullName, ["v"] = value.ToString() };
            if (type.IsPrimitive || value is string || value is decimal || value is DateTime)
                return new JObject { ["t"] = type.FullName, ["v"] = JToken.FromObject(value) };
            var id = _objects.FindIndex(o => ReferenceEquals(o, value));
            if (id < 0)
            {
                id = _objects.Count;
                _objects.Add(value);
            }
            return new JObject { ["ref"] = id, ["t"] = type.FullName };
        }

        private object Decode(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (token["ref"] != null)
                return _objects[(int)token["ref"]];
            return token["v"].ToObject(Type.GetType((string)token["t"]));
        }

        /// <summary>
        /// Unlike PowerShell, which releases its pipeline resources, this body is empty, and
        /// _objects keeps every value passed across.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
