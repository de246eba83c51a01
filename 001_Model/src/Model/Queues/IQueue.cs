using System;
using System.Collections.Generic;
using System.Threading;

namespace Model.Queues
{
    public interface IQueue
    {
        IEnumerable<string> PrinterNames { get; }
        void Start(Configuration configuration, SemaphoreSlim semaphore);
        void Stop();
        void Delete(string printerName = null);
    }

    public interface ITestableQueue
    {
        void TestPrint(string printer, IntPtr hwnd);
    }

    /// <summary>A virtual printer whose Windows printers listen on a port of the spooler.</summary>
    public interface IWin32Queue
    {
        string PortName { get; set; }
        IEnumerable<string> PrinterNames { get; }
        IEnumerable<string> GetDrivers();
    }
}
