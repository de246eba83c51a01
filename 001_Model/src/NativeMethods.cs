/*
 * Declares P/Invoke signatures for the Windows spooler, shell, kernel, logon and IP helper APIs,
 * together with the flag enums and sequential structs they marshal. Most of these calls return
 * nonzero on success and set the last error, which Marshal.GetLastWin32Error then reads. The sized
 * queries follow the Win32 pattern: a first call with too small a buffer fails and reports the
 * bytes needed. JobInfo4 and PrinterChangeNotification wrap raw results. The first copies a job's
 * DEVMODE out of its pointer, and the second turns a change handle into a waitable handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Model
{
  public static class NativeMethods {
    /// <summary>
    /// Error 122 is what the sized Get and Enum calls fail with when cbBuf is smaller than the size
    /// they report in pcbNeeded.
    /// </summary>
    public const int ERROR_INSUFFICIENT_BUFFER = 122;

    /// <summary>
    /// The handle returned in phPrinter must be released with ClosePrinter, and PRINTER_DEFAULTS
    /// chooses the access requested.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int OpenPrinterW(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern int ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Needs a handle opened with administer access; the printer goes away only once its handles
    /// are closed and it has no jobs.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    public static extern int DeletePrinter(IntPtr hPrinter);

    /// <summary>
    /// Fills a caller-allocated buffer of cbBuf bytes with a PRINTER_INFO structure of the given
    /// level. A call with 0 bytes fails and reports the size needed in pcbNeeded.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
    public static extern int GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    /// <summary>
    /// A nonzero command acts on the printer itself; otherwise the structure at pPrinter is applied
    /// at the given level.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)]
    public static extern int SetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int command);

    /// <summary>
    /// Returns a printer handle, or IntPtr.Zero on failure. PRINTER_INFO_2 is passed by reference
    /// with its strings marshaled as Unicode, matching the W entry point.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr AddPrinterW(string pName, int level, ref PRINTER_INFO_2 pPrinter);

    [DllImport("winspool.drv", EntryPoint = "GetJobW", SetLastError = true)]
    public static extern int GetJob(IntPtr hPrinter, uint jobId, uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded);

    [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    public static extern int SetJob(IntPtr hPrinter, uint jobId, uint level, IntPtr pJob, uint command);

    /// <summary>
    /// Lists up to noJobs jobs starting at the zero-based firstJob. pcReturned tells how many
    /// structures were written back to back into pJob.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
    public static extern int EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs, uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    /// <summary>
    /// With PRINTER_ENUM_NAME, a null name means the local machine.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "EnumPrintersW", SetLastError = true)]
    public static extern int EnumPrinters(PrinterEnumFlags flags, string name, uint level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "EnumPrinterDriversW", SetLastError = true)]
    public static extern int EnumPrinterDrivers(string pName, string pEnvironment, uint level, IntPtr pDriverInfo, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "EnumPortsW", SetLastError = true)]
    public static extern int EnumPorts(string pName, uint level, IntPtr pPorts, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

    /// <summary>
    /// Adds a port through the named monitor; PORT_INFO_1 carries only the port name.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int AddPortExW(string pName, uint level, ref PORT_INFO_1 pBuffer, string pMonitorName);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "DeletePortW", SetLastError = true)]
    public static extern int DeletePort(string pName, IntPtr hWnd, string pPortName);

    /// <summary>
    /// pdwStatus holds the port monitor's own result, which is separate from the function's return
    /// value.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "XcvDataW", SetLastError = true)]
    public static extern int XcvData(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

    /// <summary>
    /// Returns INVALID_HANDLE_VALUE (-1) on failure, not zero. fdwFilter picks which printer or job
    /// changes signal the handle.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    public static extern IntPtr FindFirstPrinterChangeNotification(IntPtr hPrinter, uint fdwFilter, uint fdwOptions, IntPtr pPrinterNotifyOptions);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern int FindClosePrinterChangeNotification(IntPtr hChange);

    /// <summary>
    /// uAction selects the command, such as opening a printer's queue or printing a test page. With
    /// fModal true, the call returns only after the command completes.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHInvokePrinterCommandW", SetLastError = true)]
    public static extern int SHInvokePrinterCommand(IntPtr hwnd, uint uAction, string lpBuf1, string lpBuf2, bool fModal);

    /// <summary>
    /// Reads a section of WIN.INI and returns the number of characters copied, not counting the
    /// final null. A null key copies all key names of the section, each ended by a null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetProfileStringW", SetLastError = true)]
    public static extern uint GetProfileString(string lpAppName, string lpKeyName, string lpDefault, [Out] char[] lpReturnedString, uint nSize);

    /// <summary>
    /// Both handles returned in PROCESS_INFORMATION must be released with CloseHandle, and
    /// STARTUPINFO.cb must hold the struct's size.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateProcessW", SetLastError = true)]
    public static extern int CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
      bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
      out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int CloseHandle(IntPtr hObject);

    /// <summary>
    /// On success, phToken receives a token handle that must be released with CloseHandle.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LogonUserW", SetLastError = true)]
    public static extern int LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

    /// <summary>
    /// Returns an error code directly rather than through the last error. A first call with a zero
    /// pointer returns 122 and sets pdwSize. The table is a DWORD row count followed by MIB_TCPROW2
    /// rows, which Connection mirrors.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern uint GetTcpTable2(IntPtr pTcpTable, ref uint pdwSize, bool bOrder);
  }

  /// <summary>
  /// PRINTER_ALL_ACCESS is STANDARD_RIGHTS_REQUIRED (0x000F0000) combined with administer and use
  /// (0x4 | 0x8 = 0xC).
  /// </summary>
  [Flags]
  public enum PRINTER_ACCESS_MASK : uint {
    SERVER_ACCESS_ADMINISTER = 0x00000001,
    SERVER_ACCESS_ENUMERATE = 0x00000002,
    PRINTER_ACCESS_ADMINISTER = 0x00000004,
    PRINTER_ACCESS_USE = 0x00000008,
    PRINTER_ALL_ACCESS = 0x000F000C,
  }

  /// <summary>
  /// Typed as PRINTER_ACCESS_MASK so that it combines with those flags without casts.
  /// </summary>
  public static class ACCESS_MASK {
    public const PRINTER_ACCESS_MASK STANDARD_RIGHTS_REQUIRED = (PRINTER_ACCESS_MASK)0x000F0000;
  }

  [Flags]
  public enum PrinterEnumFlags : uint {
    PRINTER_ENUM_DEFAULT = 0x00000001,
    PRINTER_ENUM_LOCAL = 0x00000002,
    PRINTER_ENUM_CONNECTIONS = 0x00000004,
    PRINTER_ENUM_NAME = 0x00000008,
  }

  /// <summary>
  /// Several status bits can be set at once, so a state is tested by masking its single bit, as
  /// Jobs does for printing.
  /// </summary>
  [Flags]
  public enum JobStatus : uint {
    JOB_STATUS_PAUSED = 0x00000001,
    JOB_STATUS_ERROR = 0x00000002,
    JOB_STATUS_DELETING = 0x00000004,
    JOB_STATUS_SPOOLING = 0x00000008,
    JOB_STATUS_PRINTING = 0x00000010,
    JOB_STATUS_OFFLINE = 0x00000020,
    JOB_STATUS_PAPEROUT = 0x00000040,
    JOB_STATUS_PRINTED = 0x00000080,
    JOB_STATUS_DELETED = 0x00000100,
    JOB_STATUS_BLOCKED_DEVQ = 0x00000200,
    JOB_STATUS_USER_INTERVENTION = 0x00000400,
    JOB_STATUS_RESTART = 0x00000800,
    JOB_STATUS_COMPLETE = 0x00001000,
    JOB_STATUS_RETAINED = 0x00002000,
  }

  /// <summary>
  /// These are values for PORT_DATA_1.dwProtocol.
  /// </summary>
  public enum PORT_PROTOCOL : uint {
    PROTOCOL_RAWTCP_TYPE = 1,
    PROTOCOL_LPR_TYPE = 2,
  }

  /// <summary>
  /// Fields left null keep the printer's own datatype and device settings.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct PRINTER_DEFAULTS {
    public string pDatatype;
    public IntPtr pDevMode;
    public PRINTER_ACCESS_MASK DesiredPrinterAccess;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct PRINTER_INFO_2 {
    public string pServerName;
    public string pPrinterName;
    public string pShareName;
    public string pPortName;
    public string pDriverName;
    public string pComment;
    public string pLocation;
    public IntPtr pDevMode;
    public string pSepFile;
    public string pPrintProcessor;
    public string pDatatype;
    public string pParameters;
    public IntPtr pSecurityDescriptor;
    public uint Attributes;
    public uint Priority;
    public uint DefaultPriority;
    public uint StartTime;
    public uint UntilTime;
    public uint Status;
    /// <summary>
    /// cJobs is the number of queued jobs, which Jobs uses to bound its enumeration.
    /// </summary>
    public uint cJobs;
    public uint AveragePPM;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct PRINTER_INFO_5 {
    public string pPrinterName;
    public string pPortName;
    public uint Attributes;
    public uint DeviceNotSelectedTimeout;
    public uint TransmissionRetryTimeout;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct DRIVER_INFO_2 {
    public uint cVersion;
    public string pName;
    public string pEnvironment;
    public string pDriverPath;
    public string pDataFile;
    public string pConfigFile;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct PORT_INFO_1 {
    public string Name;
  }

  /// <summary>
  /// Input for the standard TCP/IP port monitor. The fixed sizes of the inline strings and of
  /// Reserved must match the native layout, or every later field is read at a wrong offset. Each
  /// SizeConst counts the terminating null, so sztHostAddress holds at most 48 characters.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct PORT_DATA_1 {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string sztPortName;
    public uint dwVersion;
    public uint dwProtocol;
    public uint cbSize;
    public uint dwReserved;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)] public string sztHostAddress;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztSNMPCommunity;
    public uint dwDoubleSpool;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztQueue;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string sztIPAddress;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)] public byte[] Reserved;
    public uint dwPortNumber;
    public uint dwSNMPEnabled;
    public uint dwSNMPDevIndex;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct CONFIG_INFO_DATA_1 {
    /// <summary>
    /// Exactly 128 bytes, so that dwVersion sits at offset 128 as in the native struct.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] Reserved;
    public uint dwVersion;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct SYSTEMTIME {
    public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;

    /// <summary>
    /// A zero year marks an unset time and gives DateTime.MinValue; wDayOfWeek is ignored.
    /// Otherwise the fields are read as UTC and converted to local time, so 02:00 UTC reads as
    /// 03:00 in a zone one hour ahead.
    /// </summary>
    public DateTime ToDateTime() {
      return wYear == 0 ? DateTime.MinValue : new DateTime(wYear, wMonth, wDay, wHour, wMinute, wSecond, wMilliseconds, DateTimeKind.Utc).ToLocalTime();
    }
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct JOB_INFO_1 {
    public uint JobId;
    public string pPrinterName;
    public string pMachineName;
    public string pUserName;
    public string pDocument;
    public string pDatatype;
    public string pStatus;
    public uint Status;
    public uint Priority;
    public uint Position;
    public uint TotalPages;
    public uint PagesPrinted;
    public SYSTEMTIME Submitted;
  }

  /// <summary>
  /// Size holds the low 32 bits of the job size, and SizeHigh holds the high part.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct JOB_INFO_4 {
    public uint JobId;
    public string pPrinterName;
    public string pMachineName;
    public string pUserName;
    public string pDocument;
    public string pNotifyName;
    public string pDatatype;
    public string pPrintProcessor;
    public string pParameters;
    public string pDriverName;
    /// <summary>
    /// Points into the buffer the job was enumerated into, so it is valid only while that buffer
    /// lives.
    /// </summary>
    public IntPtr pDevMode;
    public string pStatus;
    public IntPtr pSecurityDescriptor;
    public uint Status;
    public uint Priority;
    public uint Position;
    public uint StartTime;
    public uint UntilTime;
    public uint TotalPages;
    public uint Size;
    public SYSTEMTIME Submitted;
    public uint Time;
    public uint PagesPrinted;
    public int SizeHigh;
  }

  /// <summary>
  /// Maps the printer branch of the native union, followed by the display fields; the driver's
  /// private bytes that follow dmSize are not read.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct DEVMODE {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
    public ushort dmSpecVersion;
    public ushort dmDriverVersion;
    public ushort dmSize;
    public ushort dmDriverExtra;
    public uint dmFields;
    /// <summary>
    /// An orientation of 1 is portrait and 2 is landscape. Paper length and width are in tenths of
    /// a millimetre, and dmPaperSize is a DMPAPER code.
    /// </summary>
    public short dmOrientation;
    public short dmPaperSize;
    public short dmPaperLength;
    public short dmPaperWidth;
    public short dmScale;
    public short dmCopies;
    public short dmDefaultSource;
    public short dmPrintQuality;
    public short dmColor;
    public short dmDuplex;
    public short dmYResolution;
    public short dmTTOption;
    public short dmCollate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
    public ushort dmLogPixels;
    public uint dmBitsPerPel;
    public uint dmPelsWidth;
    public uint dmPelsHeight;
    public uint dmDisplayFlags;
    public uint dmDisplayFrequency;
    public uint dmICMMethod;
    public uint dmICMIntent;
    public uint dmMediaType;
    public uint dmDitherType;
    public uint dmReserved1;
    public uint dmReserved2;
    public uint dmPanningWidth;
    public uint dmPanningHeight;
  }

  /// <summary>
  /// A print job as enumerated at level 4, with its device settings read out of the job.
  /// </summary>
  public class JobInfo4 {
    /// <summary>
    /// A zero pDevMode means the job carries no device settings and leaves DevMode null. Otherwise
    /// the structure is copied at once, while the enumeration buffer is still valid.
    /// </summary>
    public JobInfo4(JOB_INFO_4 job) {
      Job = job;
      if (job.pDevMode != IntPtr.Zero)
        DevMode = Marshal.PtrToStructure<DEVMODE>(job.pDevMode);
    }

    public JOB_INFO_4 Job { get; }
    public DEVMODE? DevMode { get; }
    /// <summary>
    /// Casts the raw Status so that it can be tested against the JobStatus flags.
    /// </summary>
    public JobStatus JobStatus => (JobStatus)Job.Status;
  }

  /// <summary>
  /// Makes CreateProcess honour wShowWindow, which takes a value such as SW_SHOWNOACTIVATE to show
  /// the window without activating it.
  /// </summary>
  public enum EStartupInfoFlags : uint {
    STARTF_USESHOWWINDOW = 0x00000001,
  }

  public enum EShowWindowCommand : uint {
    SW_HIDE = 0,
    SW_SHOWNORMAL = 1,
    SW_SHOWNOACTIVATE = 4,
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct STARTUPINFO {
    public int cb;
    public string lpReserved;
    public string lpDesktop;
    public string lpTitle;
    public uint dwX;
    public uint dwY;
    public uint dwXSize;
    public uint dwYSize;
    public uint dwXCountChars;
    public uint dwYCountChars;
    public uint dwFillAttribute;
    public uint dwFlags;
    public uint wShowWindow; // WORD wShowWindow and WORD cbReserved2 (always 0) together
    public IntPtr lpReserved2;
    public IntPtr hStdInput;
    public IntPtr hStdOutput;
    public IntPtr hStdError;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct PROCESS_INFORMATION {
    public IntPtr hProcess;
    public IntPtr hThread;
    public uint dwProcessId;
    public uint dwThreadId;
  }

  /// <summary>
  /// TCP states numbered as in MIB_TCP_STATE, starting at 1 for CLOSED.
  /// </summary>
  public enum State : uint {
    CLOSED = 1,
    LISTEN = 2,
    SYN_SENT = 3,
    SYN_RCVD = 4,
    ESTAB = 5,
    FIN_WAIT1 = 6,
    FIN_WAIT2 = 7,
    CLOSE_WAIT = 8,
    CLOSING = 9,
    LAST_ACK = 10,
    TIME_WAIT = 11,
    DELETE_TCB = 12,
  }

  public enum OffloadState : uint {
    InHost = 0,
    Offloading = 1,
    Offloaded = 2,
    Uploading = 3,
  }

  /// <summary>A row of the TCP table (MIB_TCPROW2).</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct Connection {
    public State State;
    public uint LocalAddress;
    /// <summary>
    /// Ports are in network byte order in the low 16 bits, so port 80 reads as 20480 until its two
    /// bytes are swapped. Addresses are IPv4, also in network byte order.
    /// </summary>
    public uint LocalPort;
    public uint RemoteAddress;
    public uint RemotePort;
    public uint OwningPid;
    public OffloadState OffloadState;
  }

  /// <summary>
  /// A change notification handle of the spooler, waitable until a printer or job changes.
  /// </summary>
  public class PrinterChangeNotification : IDisposable {
    private readonly IntPtr _handle;

    public PrinterChangeNotification(IntPtr handle) {
      _handle = handle;
      // ownsHandle false keeps the wait handle from closing the notification, which must be closed
      // with FindClosePrinterChangeNotification rather than CloseHandle, as Dispose does.
      WaitHandle = new System.Threading.ManualResetEvent(false) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle, false) };
    }

    public System.Threading.WaitHandle WaitHandle { get; }

    public void Dispose() {
      NativeMethods.FindClosePrinterChangeNotification(_handle);
    }
  }
}
