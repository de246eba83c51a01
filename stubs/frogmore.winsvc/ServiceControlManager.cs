// Stand-in for the frogmore.winsvc library (not served by the package registry): a plain Service
// Control Manager. Services are records in a state file (folder from WINSVC_STATE_DIR, by default
// winsvc under the temp folder); the built-in Spooler service is always running; a started service
// is its binary run with mono-service, and its status follows that process.
namespace frogmore.winsvc
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using frogmore.winsvc.Enumerations;
    using frogmore.winsvc.Flags;
    using frogmore.winsvc.Structs;

    public interface IServiceControlManager : IDisposable
    {
        IService OpenService(string serviceName, SERVICE_ACCESS desiredAccess);
        IService CreateService(string serviceName, string displayName, SERVICE_ACCESS desiredAccess, SERVICE_TYPE serviceType,
            SERVICE_START_TYPE startType, SERVICE_ERROR_CONTROL errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId);
        IEnumerable<ENUM_SERVICE_STATUS> EnumServicesStatus(SERVICE_TYPE serviceType, SERVICE_STATE_FLAGS serviceState);
    }

    public interface IService : IDisposable
    {
        void Start();
        void Control(SERVICE_CONTROL control);
        SERVICE_STATUS QueryStatus();
        QUERY_SERVICE_CONFIG QueryConfig();
        void ChangeConfig2(ref SERVICE_DESCRIPTION description);
        void Delete();
    }

    public class ServiceControlManager : IServiceControlManager
    {
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
        private const int ERROR_SERVICE_EXISTS = 1073;
        private const string Spooler = "Spooler";

        internal static string StateDirectory =>
            Environment.GetEnvironmentVariable("WINSVC_STATE_DIR") ?? Path.Combine(Path.GetTempPath(), "winsvc");

        private static string StateFile => Path.Combine(StateDirectory, "services");

        /// <summary>
        /// Machine name and access rights are ignored throughout, so the access-denied errors
        /// Windows can raise never occur.
        /// </summary>
        public static IServiceControlManager OpenServiceControlManager(string machineName = null, SCM_ACCESS desiredAccess = SCM_ACCESS.SC_MANAGER_CONNECT)
        {
            Directory.CreateDirectory(StateDirectory);
            return new ServiceControlManager();
        }

        public IService OpenService(string serviceName, SERVICE_ACCESS desiredAccess)
        {
            if (serviceName != Spooler && !Records().Any(r => r.Name == serviceName))
                throw new Win32Exception(ERROR_SERVICE_DOES_NOT_EXIST);
            return new Service(serviceName);
        }

        /// <summary>
        /// Only name, display name and binary path are kept; service type, start type and error
        /// control are ignored.
        /// </summary>
        public IService CreateService(string serviceName, string displayName, SERVICE_ACCESS desiredAccess, SERVICE_TYPE serviceType,
            SERVICE_START_TYPE startType, SERVICE_ERROR_CONTROL errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId)
        {
            var records = Records();
            if (serviceName == Spooler || records.Any(r => r.Name == serviceName))
                throw new Win32Exception(ERROR_SERVICE_EXISTS);
            records.Add(new Record { Name = serviceName, DisplayName = displayName, BinaryPath = binaryPathName, Description = "" });
            Save(records);
            return new Service(serviceName);
        }

        public IEnumerable<ENUM_SERVICE_STATUS> EnumServicesStatus(SERVICE_TYPE serviceType, SERVICE_STATE_FLAGS serviceState)
        {
            var all = new[] { new Record { Name = Spooler, DisplayName = "Print Spooler" } }.Concat(Records());
            foreach (var record in all)
            {
                var status = new Service(record.Name).QueryStatus();
                var active = status.dwCurrentState != SERVICE_STATE.SERVICE_STOPPED;
                if (active ? serviceState.HasFlag(SERVICE_STATE_FLAGS.SERVICE_ACTIVE) : serviceState.HasFlag(SERVICE_STATE_FLAGS.SERVICE_INACTIVE))
                    yield return new ENUM_SERVICE_STATUS { ServiceName = record.Name, DisplayName = record.DisplayName, ServiceStatus = status };
            }
        }

        public void Dispose()
        {
        }

        internal class Record
        {
            public string Name, DisplayName, BinaryPath, Description;
            public int ProcessId;
        }

        internal static List<Record> Records()
        {
            if (!File.Exists(StateFile))
                return new List<Record>();
            return File.ReadAllLines(StateFile)
                       .Select(line => line.Split('\t'))
                       .Where(f => f.Length == 5)
                       .Select(f => new Record { Name = f[0], DisplayName = f[1], BinaryPath = f[2], Description = f[3], ProcessId = int.Parse(f[4]) })
                       .ToList();
        }

        internal static void Save(List<Record> records)
        {
            File.WriteAllLines(StateFile, records.Select(r => string.Join("\t", r.Name, r.DisplayName, r.BinaryPath, r.Description, r.ProcessId)));
        }

        private class Service : IService
        {
            private readonly string _name;

            public Service(string name)
            {
                _name = name;
            }

            private Record Find(List<Record> records)
            {
                return records.FirstOrDefault(r => r.Name == _name) ?? throw new Win32Exception(ERROR_SERVICE_DOES_NOT_EXIST);
            }

            /// <summary>
            /// Returns once mono-service is launched; the status reads running while that process
            /// lives, with no start-pending state.
            /// </summary>
            public void Start()
            {
                var records = Records();
                var record = Find(records);
                if (IsAlive(record.ProcessId))
                    throw new Win32Exception(ERROR_SERVICE_ALREADY_RUNNING);
                var binary = record.BinaryPath.Trim('"');
                var process = Process.Start(new ProcessStartInfo("mono-service",
                    $"--no-daemon -l:\"{Path.Combine(StateDirectory, _name.Replace(' ', '_') + ".lock")}\" -d:\"{Path.GetDirectoryName(binary)}\" \"{binary}\"")
                {
                    UseShellExecute = false
                });
                record.ProcessId = process.Id;
                Save(records);
            }

            /// <summary>
            /// Controls other than stop, and stopping a stopped service, return silently here where
            /// Windows reports an error; a stop blocks until the process has exited.
            /// </summary>
            public void Control(SERVICE_CONTROL control)
            {
                var record = Find(Records());
                if (control != SERVICE_CONTROL.STOP || !IsAlive(record.ProcessId))
                    return;
                Process.Start("kill", "-TERM " + record.ProcessId).WaitForExit();
                while (IsAlive(record.ProcessId))
                    System.Threading.Thread.Sleep(100);
            }

            public SERVICE_STATUS QueryStatus()
            {
                if (_name == Spooler)
                    return new SERVICE_STATUS { dwCurrentState = SERVICE_STATE.SERVICE_RUNNING };
                var record = Find(Records());
                return IsAlive(record.ProcessId)
                    ? new SERVICE_STATUS { dwCurrentState = SERVICE_STATE.SERVICE_RUNNING, dwProcessId = (uint)record.ProcessId }
                    : new SERVICE_STATUS { dwCurrentState = SERVICE_STATE.SERVICE_STOPPED };
            }

            public QUERY_SERVICE_CONFIG QueryConfig()
            {
                var record = _name == Spooler ? new Record { DisplayName = "Print Spooler" } : Find(Records());
                return new QUERY_SERVICE_CONFIG { BinaryPathName = record.BinaryPath, DisplayName = record.DisplayName, ServiceStartName = "LocalSystem" };
            }

            /// <summary>
            /// Spooler has no record here, so changing its description, or deleting it, fails as a
            /// service that does not exist.
            /// </summary>
            public void ChangeConfig2(ref SERVICE_DESCRIPTION description)
            {
                var records = Records();
                Find(records).Description = description.Description;
                Save(records);
            }

            /// <summary>
            /// Removes the record at once even while the process runs; Windows only marks the
            /// service for deletion until it stops.
            /// </summary>
            public void Delete()
            {
                var records = Records();
                records.Remove(Find(records));
                Save(records);
            }

            public void Dispose()
            {
            }

            private static bool IsAlive(int processId)
            {
                var stat = $"/proc/{processId}/stat";
                if (processId <= 0 || !File.Exists(stat))
                    return false;
                var text = File.ReadAllText(stat);
                return text.Substring(text.LastIndexOf(')') + 2, 1) != "Z";
            }
        }
    }
}
