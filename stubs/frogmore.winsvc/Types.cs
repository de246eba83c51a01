// Stand-in for the frogmore.winsvc library (not served by the package registry): the flags,
// enumerations and structures that Print Distributor passes to the Service Control Manager.
namespace frogmore.winsvc.Flags
{
    using System;

    [Flags]
    public enum SCM_ACCESS : uint
    {
        SC_MANAGER_CONNECT = 0x0001,
        SC_MANAGER_CREATE_SERVICE = 0x0002,
        SC_MANAGER_ENUMERATE_SERVICE = 0x0004,
        SC_MANAGER_ALL_ACCESS = 0xF003F,
    }

    [Flags]
    public enum SERVICE_ACCESS : uint
    {
        SERVICE_QUERY_CONFIG = 0x0001,
        SERVICE_QUERY_STATUS = 0x0004,
        SERVICE_START = 0x0010,
        SERVICE_STOP = 0x0020,
        STANDARD_RIGHTS_REQUIRED = 0xF0000,
        SERVICE_ALL_ACCESS = 0xF01FF,
    }

    [Flags]
    public enum SERVICE_TYPE : uint
    {
        SERVICE_WIN32_OWN_PROCESS = 0x10,
        SERVICE_WIN32_SHARE_PROCESS = 0x20,
        SERVICE_WIN32 = 0x30,
    }

    [Flags]
    public enum SERVICE_STATE_FLAGS : uint
    {
        SERVICE_ACTIVE = 1,
        SERVICE_INACTIVE = 2,
        SERVICE_STATE_ALL = 3,
    }
}

namespace frogmore.winsvc.Enumerations
{
    public enum SERVICE_START_TYPE : uint
    {
        SERVICE_AUTO_START = 2,
        SERVICE_DEMAND_START = 3,
    }

    public enum SERVICE_ERROR_CONTROL : uint
    {
        SERVICE_ERROR_NORMAL = 1,
    }

    public enum SERVICE_CONTROL : uint
    {
        STOP = 1,
        SERVICE_CONTROL_STOP = 1,
    }

    public enum SERVICE_STATE : uint
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
    }
}

namespace frogmore.winsvc.Structs
{
    using frogmore.winsvc.Enumerations;

    /// <summary>
    /// Windows' SERVICE_STATUS carries more fields, and its process id comes only with
    /// SERVICE_STATUS_PROCESS; here just the state and the process id are set.
    /// </summary>
    public struct SERVICE_STATUS
    {
        public SERVICE_STATE dwCurrentState;
        public uint dwProcessId;
    }

    public struct SERVICE_DESCRIPTION
    {
        public string Description;
    }

    public struct QUERY_SERVICE_CONFIG
    {
        public string BinaryPathName;
        public string DisplayName;
        public string ServiceStartName;
    }

    public struct ENUM_SERVICE_STATUS
    {
        public string ServiceName;
        public string DisplayName;
        public SERVICE_STATUS ServiceStatus;
    }
}
