/*
 * Records a Windows printer's name, driver and ports, either read from the spooler by name or
 * filled in through the parameterless constructor and setters.
 */
using System.Collections.Generic;
using System.Linq;

namespace Model.Queues
{
    /// <summary>
    /// A Windows printer with its driver and ports, as a backup keeps it.
    /// </summary>
    public class PrinterMapping
    {
        public PrinterMapping()
        {
            PortNames = new List<string>();
        }

        public PrinterMapping(string printerName)
        {
            var defaults = new PRINTER_DEFAULTS { DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
            {
                var info = printer.GetPrinter();
                PrinterName = info.pPrinterName;
                PrinterDriver = info.pDriverName;
                // The spooler returns the ports as one comma-separated string. For example,
                // "LPT1:,,FILE:" gives [LPT1:, FILE:], and a null gives an empty list.
                PortNames = (info.pPortName ?? "").Split(',').Where(name => name != "").ToList();
            }
        }

        public string PrinterName { get; set; }
        public string PrinterDriver { get; set; }
        public List<string> PortNames { get; set; }
    }
}
