/*
 * Deletes Windows printers and ports through SafePrinter. A printer is moved to the FILE: port,
 * added first if missing, and its security descriptor and device mode are cleared before it is
 * deleted. A port is deleted only if it exists and no local printer still uses it.
 */
using System;
using System.Linq;
using Model.Logging;

namespace Model.VirtualPrinters
{
    public static class PrinterDeleter
    {
        public static void DeleteWin32Printer(string printerName)
        {
            CheckFilePortExists();

            var defaults = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ALL_ACCESS
            };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
            {
                var info = printer.GetPrinter();
                // Moving the printer to FILE: detaches it from its current port before deletion.
                info.pPortName = "FILE:";
                info.pSecurityDescriptor = IntPtr.Zero;
                info.pDevMode = IntPtr.Zero;                
                printer.SetPrinter(info, 0);
                printer.Delete();
                Logger.LogInfo("Deleted printer " + printerName);
            }
        }

        public static void DeleteWin32Port(string portName)
        {
            // A missing port is logged as a warning and not treated as an error.
            if (SafePrinter.EnumPorts().All(port => port.Name != portName))
            {
                Logger.LogWarning("Port " + portName + " does not exist, skipping deletion");
                return;
            }
            // Deletion happens only when no local printer lists exactly this port name; otherwise
            // an error is logged.
            if (SafePrinter.EnumLocalPrinters().All(pi2 => pi2.pPortName != portName))
            {
                // The deletion is wrapped in Retryable.Retry with arguments 5 and 100.
                Retryable.Retry(5, 100, () => SafePrinter.DeletePort(portName));
            }
            else
            {
                Logger.LogError("Unable to delete port while printers attached");
            }
        }

        private static void CheckFilePortExists()
        {
            // Adds the FILE: port only when no existing port has that exact name.
            if (SafePrinter.EnumPorts().All(port => port.Name != "FILE:"))
            {
                SafePrinter.AddLocalPort("FILE:");
            }
        }
    }
}
