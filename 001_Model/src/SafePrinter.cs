/*
 * Wraps a Win32 spooler printer handle so that it is closed when the object is disposed or
 * finalized, and exposes spooler calls on that handle and on the local machine. Every call that
 * returns a variable-sized result uses the same two-call pattern. The first call passes a null
 * buffer and is expected to fail with ERROR_INSUFFICIENT_BUFFER while reporting the size needed.
 * The code then allocates that much unmanaged memory, calls again, and marshals structures out,
 * freeing the memory in a finally block. AddPrinter combines EnumLocalPrinters, OpenPrinter,
 * GetPrinter and SetPrinter to reuse a printer that already exists. Delete and the create path of
 * AddPrinter reset CachingLocalPrintServer.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using Model.Logging;

using static Model.NativeMethods;
using System.Linq;

namespace Model {
  public class SafePrinter: SafeHandleZeroOrMinusOneIsInvalid {

    /// <summary>
    /// Private: instances come only from OpenPrinter and AddPrinter. base(true) makes this object
    /// own the handle, so ReleaseHandle runs once, on Dispose or finalization.
    /// </summary>
    SafePrinter(IntPtr hPrinter) : base(true) {
      handle = hPrinter;
    }

    /// <summary>
    /// Returning false reports a failed ClosePrinter to the SafeHandle machinery; clearing handle
    /// afterwards leaves the object marked invalid.
    /// </summary>
    protected override bool ReleaseHandle() {
      if (IsInvalid)
        return false;
      bool success = ClosePrinter(handle) != 0;
      handle = IntPtr.Zero;
      return success;
    }

    /// <summary>
    /// DeletePrinter does not close the handle, so the object must still be disposed afterwards.
    /// The cache reset happens only after the delete has succeeded.
    /// </summary>
    public void Delete() {
      if (DeletePrinter(handle) == 0)
        throw new Win32Exception(Marshal.GetLastWin32Error());
      CachingLocalPrintServer.Reset();
    }

    public PRINTER_INFO_2 GetPrinter() {
      int needed;
      // The null-buffer call must fail with ERROR_INSUFFICIENT_BUFFER and write the byte count
      // into needed; any other error is thrown.
      if (NativeMethods.GetPrinter(handle, 2, IntPtr.Zero, 0, out needed) != 0)
        throw new ApplicationException("Unexpected success in GetPrinter");
      if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
        throw new Win32Exception();

      IntPtr addr = Marshal.AllocHGlobal(needed);
      try {
        if (NativeMethods.GetPrinter(handle, 2, addr, needed, out needed) == 0)
          throw new Win32Exception();

        PRINTER_INFO_2 info = (PRINTER_INFO_2)Marshal.PtrToStructure(addr, typeof(PRINTER_INFO_2));
        // GetPrinter packs the security descriptor and DEVMODE into the same buffer.
        // PtrToStructure copies the strings into managed strings, but these two pointers would
        // dangle once the finally frees the buffer, so they are cleared.
        info.pSecurityDescriptor = IntPtr.Zero;
        info.pDevMode = IntPtr.Zero;
        return info;
      } finally {
        Marshal.FreeHGlobal(addr);
      }
    }

    public void SetPrinter(PRINTER_INFO_2 printerInfo2, int command) {
      // StructureToPtr allocates unmanaged copies of the string fields, and DestroyStructure frees
      // them before the block itself is freed, even when SetPrinter fails.
      IntPtr info2Ptr = Marshal.AllocHGlobal(Marshal.SizeOf<PRINTER_INFO_2>());
      try {
        Marshal.StructureToPtr(printerInfo2, info2Ptr, false);
        if (NativeMethods.SetPrinter(handle, 2, info2Ptr, command) == 0)
          throw new Win32Exception();
      } finally {
        Marshal.DestroyStructure<PRINTER_INFO_2>(info2Ptr);
        Marshal.FreeHGlobal(info2Ptr);
      }
    }

    /// <summary>
    /// Level 0 with command 3 asks the spooler to purge every job on the printer; the return value
    /// is not checked, so no exception is raised here.
    /// </summary>
    public void PurgePrinter() {
      // Not using Info8 as tests indicate it doesnt actually fully remove the job in all cases
      NativeMethods.SetPrinter(handle, 0, IntPtr.Zero, 3);
    }

    public T GetJob<T>(uint id) {
      string typeName = typeof(T).Name;
      // The info level is the last character of T's name, so JOB_INFO_2 gives level 2. A name not
      // ending in a digit makes uint.Parse throw FormatException. SetJob and EnumLocalPrinters use
      // the same rule.
      uint level = uint.Parse(typeName.Substring(typeName.Length - 1));

      if (NativeMethods.GetJob(handle, id, level, IntPtr.Zero, 0, out var needed) != 0)
        throw new ApplicationException("Unexpected success in GetJob");
      if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
        throw new Win32Exception();

      IntPtr addr = Marshal.AllocHGlobal((int)needed);
      try {
        if (NativeMethods.GetJob(handle, id, level, addr, needed, out _) == 0)
          throw new Win32Exception();

        return Marshal.PtrToStructure<T>(addr);
      } finally {
        Marshal.FreeHGlobal(addr);
      }
    }

    public void SetJob<T>(uint id, T job) {
      string typeName = typeof(T).Name;
      uint level = uint.Parse(typeName.Substring(typeName.Length - 1));

      var jobPtr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
      try {
        Marshal.StructureToPtr(job, jobPtr, false);
        // Command 0 makes SetJob apply the structure's settings instead of pausing, resuming or
        // cancelling the job.
        if (NativeMethods.SetJob(handle, id, level, jobPtr, 0) == 0)
          throw new Win32Exception();
      } finally {
        Marshal.DestroyStructure<T>(jobPtr);
        Marshal.FreeHGlobal(jobPtr);
      }
    }

    /// <summary>
    /// As an iterator, this method runs nothing until the first MoveNext, so errors surface during
    /// enumeration. Each buffer stays allocated while its jobs are yielded and is freed when
    /// enumeration ends or the enumerator is disposed. count caps how many jobs are requested,
    /// starting at the first job.
    /// </summary>
    public IEnumerable<JobInfo4> EnumJobs(uint count) {
      if (NativeMethods.EnumJobs(handle, 0, count, 4, IntPtr.Zero, 0, out var needed, out var returned) != 0)
        // 0 count should exit early without a error
        yield break;

      if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
        throw new Win32Exception();

      // Jobs can be added between the sizing call and the fill call. A fill that fails with
      // ERROR_INSUFFICIENT_BUFFER has already written the larger size into needed, and continue
      // frees the old buffer through finally. The next pass therefore allocates the new size, for
      // up to five passes before throwing.
      for (int retry = 0; retry < 5; retry++) {
        IntPtr addr = Marshal.AllocHGlobal((int)needed);
        try {
          if (NativeMethods.EnumJobs(handle, 0, count, 4, addr, needed, out needed, out returned) == 0) {
            if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
              throw new Win32Exception();
            Logger.LogWarning($"Race condition detected enumerating jobs, retrying.");
            continue;
          }

          IntPtr offset = addr;
          Type t = typeof(JOB_INFO_4);
          for (int i = 0; i < returned; i++) {
            JOB_INFO_4 job = Marshal.PtrToStructure<JOB_INFO_4>(offset);
            yield return new JobInfo4(job);
            // Entries lie back to back, so entry i starts at addr + i * size of JOB_INFO_4; for
            // example, entry 3 starts three structure sizes in.
            offset += Marshal.SizeOf(t);
          }
          yield break;
        } finally {
          Marshal.FreeHGlobal(addr);
        }
      }
      throw new ApplicationException("Unable to enumerate print jobs");
    }

    public PrinterChangeNotification FindFirstPrinterChangeNotification() {
      // -1 is the failure value for the change handle; on success, ownership of the handle passes
      // to PrinterChangeNotification.
      IntPtr change = NativeMethods.FindFirstPrinterChangeNotification(handle, 0xFF, 0, IntPtr.Zero);
      if (change == new IntPtr(-1))
        throw new Win32Exception();
      return new PrinterChangeNotification(change);
    }

    /// <summary>
    /// Use the Add variants instead, Microsoft recommends using Open with an existing printer only
    /// </summary>
    public static SafePrinter OpenPrinter(string printerName, ref PRINTER_DEFAULTS defaults) {
      // The SafePrinter is created only after a successful open, so a failed open leaves nothing
      // to release.
      if (NativeMethods.OpenPrinterW(printerName, out var hPrinter, ref defaults) == 0)
        throw new Win32Exception();
      return new SafePrinter(hPrinter);
    }

    public static SafePrinter AddPrinter(string printerName, string portName, string driverName) {
      // A local printer with the same name is reused: it is opened with full access, and only its
      // port and driver are rewritten, keeping the other settings it was read with. On any failure
      // the handle is disposed before rethrowing.
      if (EnumLocalPrinters<PRINTER_INFO_2>().Any(printer => printer.pPrinterName == printerName)) {
        Logger.LogWarning($"Printer {printerName} already exists, setting port and driver");
        PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS() { DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ALL_ACCESS };
        SafePrinter printer = OpenPrinter(printerName, ref defaults);
        try {
          PRINTER_INFO_2 info = printer.GetPrinter();
          info.pPortName = portName;
          info.pDriverName = driverName;
          printer.SetPrinter(info, 0);
        } catch {
          printer.Dispose();
          throw;
        }
        return printer;
      } else {
        var pInfo = new PRINTER_INFO_2() {
          pPrinterName = printerName,
          pPortName = portName,
          pDriverName = driverName
        };
        // A null server name adds the printer on this machine at level 2. Only this branch resets
        // the print server cache.
        var hPrinter = NativeMethods.AddPrinterW(null, 2, ref pInfo);
        if (hPrinter == IntPtr.Zero)
          throw new Win32Exception();
        CachingLocalPrintServer.Reset();
        return new SafePrinter(hPrinter);
      }
    }

    public static IEnumerable<DRIVER_INFO_2> EnumPrinterDrivers() {
      uint needed = 0;
      uint returned = 0;
      // A null server and a null environment enumerate this machine's drivers for its own
      // environment, at level 2 to match DRIVER_INFO_2.
      if (NativeMethods.EnumPrinterDrivers(null, null, 2, IntPtr.Zero, 0, ref needed, ref returned) != 0) {
        // if no drivers are installed this call succeeds
        Logger.LogError($"No printer drivers installed, Print Distributor will require a printer driver.");
        yield break;
      }
      if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
        throw new Win32Exception();

      IntPtr addr = Marshal.AllocHGlobal((int)needed);
      try {
        if (NativeMethods.EnumPrinterDrivers(null, null, 2, addr, needed, ref needed, ref returned) == 0) {
          throw new Win32Exception();
        }

        // As in EnumJobs, the buffer lives until enumeration finishes or the enumerator is
        // disposed, and entries are read at consecutive structure-sized offsets.
        IntPtr offset = addr;
        Type t = typeof(DRIVER_INFO_2);
        for (int i = 0; i < returned; i++) {
          yield return ((DRIVER_INFO_2)Marshal.PtrToStructure(offset, t));
          offset += Marshal.SizeOf(t);
        }
      } finally {
        Marshal.FreeHGlobal(addr);
      }
    }

    public static IEnumerable<PORT_INFO_1> EnumPorts() {
      uint needed = 0;
      uint returned = 0;
      // Level 1 matches PORT_INFO_1; when the sizing call succeeds, an error is logged and nothing
      // is yielded.
      if (NativeMethods.EnumPorts(null, 1, IntPtr.Zero, 0, ref needed, ref returned) != 0) {
        // if no ports are installed this call succeeds
        Logger.LogError($"Unexpetced success enumerating ports, are there really no ports defined");
        yield break;
      }
      if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
        throw new Win32Exception();

      IntPtr addr = Marshal.AllocHGlobal((int)needed);
      try {
        if (NativeMethods.EnumPorts(null, 1, addr, needed, ref needed, ref returned) == 0) {
          throw new Win32Exception();
        }

        IntPtr offset = addr;
        Type t = typeof(PORT_INFO_1);
        for (int i = 0; i < returned; i++) {
          yield return ((PORT_INFO_1)Marshal.PtrToStructure(offset, t));
          offset += Marshal.SizeOf(t);
        }
      } finally {
        Marshal.FreeHGlobal(addr);
      }

    }

    public static IEnumerable<T> EnumLocalPrinters<T>() {
      uint needed = 0;
      uint returned = 0;
      string typeName = typeof(T).Name;
      uint level = uint.Parse(typeName.Substring(typeName.Length - 1));

      // PRINTER_ENUM_LOCAL with a null name lists the printers on this machine. AddPrinter calls
      // this method with PRINTER_INFO_2, which gives level 2.
      if (EnumPrinters(PrinterEnumFlags.PRINTER_ENUM_LOCAL, null, level, IntPtr.Zero, 0, ref needed, ref returned) != 0) {
        // if no printers are installed this call succeeds
        yield break;
      }
      // Error 1722 gives an empty sequence rather than an exception, so AddPrinter then finds no
      // match and takes the create path.
      if (Marshal.GetLastWin32Error() == 1722) {
        // RPC server unavailable
        yield break;
      }
      if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
        throw new Win32Exception();

      IntPtr addr = Marshal.AllocHGlobal((int)needed);
      try {
        if (EnumPrinters(PrinterEnumFlags.PRINTER_ENUM_LOCAL, null, level, addr, needed, ref needed, ref returned) == 0) {
          throw new Win32Exception();
        }

        IntPtr offset = addr;
        Type t = typeof(T);
        for (int i = 0; i < returned; i++) {
          yield return ((T)Marshal.PtrToStructure(offset, t));
          offset += Marshal.SizeOf(t);
        }
      } finally {
        Marshal.FreeHGlobal(addr);
      }
    }

    public static void TestPrint(string printer, IntPtr hwnd) {
      // A zero return from the shell call becomes a Win32Exception built from the last error; hwnd
      // is the parent window for any shell UI.
      if (SHInvokePrinterCommand(hwnd, 0x4, printer, null, true) == 0)
        throw new Win32Exception();
    }

    public static void AddLocalPort(string portName) {
      // The port is created through the monitor named "Local Port", with portName as its level-1
      // name. The log line that follows does not include the name.
      PORT_INFO_1 pInfo = new PORT_INFO_1() { Name = portName };
      // name of monitor appears to be hard coded, found it in
      // https://stackoverflow.com/questions/9050638/using-winapi-pipe-as-a-printers-port
      if (NativeMethods.AddPortExW(null, 1, ref pInfo, "Local Port") == 0)
        throw new Win32Exception(Marshal.GetLastWin32Error());
      Logger.LogInfo($"Created port named pipe port.");
    }

    public static void DeletePort(string portName) {
      // A null server name and a zero window delete the port on this machine without a parent
      // window.
      if (NativeMethods.DeletePort(null, IntPtr.Zero, portName) == 0)
        throw new Win32Exception();
      Logger.LogInfo($"Deleted port: {portName}.");
    }

    public void XcvData(string dataName, IntPtr pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData,
      out uint pcbOutputNeeded) {
      // There are two failure layers. A zero return means the call itself failed and uses the last
      // error. A nonzero pdwStatus is the port monitor's own result and becomes the exception's
      // error code.
      uint pdwStatus;
      if (NativeMethods.XcvData(handle, dataName, pInputData, cbInputData, pOutputData, cbOutputData,
        out pcbOutputNeeded, out pdwStatus) == 0)
        throw new Win32Exception();
      if (pdwStatus != 0)
        throw new Win32Exception((int)pdwStatus);
    }
  }
}
