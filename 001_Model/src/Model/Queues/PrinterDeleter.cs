/*
 * Removes Win32 printers and ports through SafePrinter. Purging clears queued jobs, and deleting a
 * printer first moves it to the FILE: port. A port is deleted only when no local printer still
 * names it as its port.
 */
using Model.Logging;
using System.Linq;
using System.Threading;

namespace Model.Queues
{
    public static class PrinterDeleter
    {
        public static void PurgeWin32Printer(string printerName)
        {
            var defaults = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ALL_ACCESS,
            };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
            {
                printer.PurgePrinter();
                // Wait a little while for the printer to "become purged"
                for (var i = 0; i < 50; i++)
                {
                    // Polls up to 50 times at 100 ms, about 5 seconds, and carries on silently if
                    // jobs remain.
                    var jobs = printer.EnumJobs(1);
                    if (!jobs.Any()) break;
                    Thread.Sleep(100);
                }
            }
        }

        public static void DeleteWin32Printer(string printerName)
        {
            // Make sure FILE: exists
            CheckFilePortExists();

            var defaults = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ALL_ACCESS,
            };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
            {
                var printerInfo2 = printer.GetPrinter();
                // Rebinding to FILE: detaches the printer from its previous port, which
                // DeleteWin32Port requires before it will remove that port.
                printerInfo2.pPortName = "FILE:";
                printer.SetPrinter(printerInfo2, 0);
                printer.Delete();
                Logger.LogInfo($"Deleted printer {printerName}");
            }
        }

        public static void DeleteWin32Port(string portName)
        {
            
            // A port that is already gone is only traced, so repeated deletion is harmless.
            if (SafePrinter.EnumPorts().All(port => port.Name != portName))
            {
                Logger.LogTrace($"Port {portName} does not exist, skipping deletion");
                return;
            }

            if (SafePrinter.EnumLocalPrinters<PRINTER_INFO_2>().All(pi2 => pi2.pPortName != portName))
            {
                Retryable.Retry(5, 100, () => SafePrinter.DeletePort(portName));
                return;
            }
            
            // The port stays in place, and only an error is logged.
            Logger.LogError("Unable to delete port while printers attached");
        }

        private static void CheckFilePortExists()
        {
            // FILE: is added as a local port when missing, so the rebind in DeleteWin32Printer has
            // a target.
            if (SafePrinter.EnumPorts().All(port => port.Name != "FILE:"))
            {
                SafePrinter.AddLocalPort("FILE:");
            }
        }
    }
}
