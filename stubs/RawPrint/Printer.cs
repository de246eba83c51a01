// Stand-in for the RawPrint library (not served by the package registry): the members that
// Print Distributor calls, printing a file or stream raw through the Win32 spooler API.
namespace RawPrint
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;

    public class JobCreatedEventArgs : EventArgs
    {
        public uint Id { get; set; }
        public string PrinterName { get; set; }
    }

    public interface IPrinter
    {
        event EventHandler<JobCreatedEventArgs> OnJobCreated;
        void PrintRawFile(string printer, string path, string documentName, bool paused);
        void PrintRawStream(string printer, Stream stream, string documentName, bool paused, int pagecount = 1);
    }

    public class Printer : IPrinter
    {
        public event EventHandler<JobCreatedEventArgs> OnJobCreated;

        public void PrintRawFile(string printer, string path, string documentName, bool paused)
        {
            using (var stream = File.OpenRead(path))
                PrintRawStream(printer, stream, documentName, paused);
        }

        public void PrintRawStream(string printer, Stream stream, string documentName, bool paused, int pagecount = 1)
        {
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_USE };
            if (!OpenPrinterW(printer, out var hPrinter, ref defaults))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var docInfo = new DOC_INFO_1 { pDocName = documentName, pDatatype = "RAW" };
                var jobId = StartDocPrinterW(hPrinter, 1, ref docInfo);
                if (jobId == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (paused && !SetJobW(hPrinter, jobId, 0, IntPtr.Zero, JOB_CONTROL_PAUSE))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                OnJobCreated?.Invoke(this, new JobCreatedEventArgs { Id = jobId, PrinterName = printer });

                for (var page = 0; page < Math.Max(pagecount, 1); page++)
                {
                    StartPagePrinter(hPrinter);
                    if (page == 0)
                        WriteAll(hPrinter, stream);
                    EndPagePrinter(hPrinter);
                }
                if (!EndDocPrinter(hPrinter))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }

        private static void WriteAll(IntPtr hPrinter, Stream stream)
        {
            var buffer = new byte[65536];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    if (!WritePrinter(hPrinter, pinned.AddrOfPinnedObject(), read, out var written) || written != read)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    pinned.Free();
                }
            }
        }

        private const int PRINTER_ACCESS_USE = 0x8;
        private const int JOB_CONTROL_PAUSE = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_DEFAULTS
        {
            public string pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinterW(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint StartDocPrinterW(IntPtr hPrinter, int level, ref DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetJobW(IntPtr hPrinter, uint jobId, int level, IntPtr pJob, int command);
    }
}
