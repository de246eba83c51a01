/*
 * Creates a printer bound to PortName and PrinterDriver, then changes its attributes so
 * bidirectional support is off and jobs are queued. Failing to change the attributes is logged but
 * does not fail Do.
 */
using System;
using System.Threading;
using Model.Logging;

namespace Model.Transactions;

public class PrinterCreator : IPrinterCreator
{
    private const uint PRINTER_ATTRIBUTE_QUEUED = 0x00000001;
    private const uint PRINTER_ATTRIBUTE_ENABLE_BIDI = 0x00000800;

    public string PrinterName { get; set; }
    public string PrinterDriver { get; set; }
    public string PortName { get; set; }

    public void Do()
    {
        Logger.LogInfo($"Creating printer {PrinterName}");
        // The printer handle is disposed when the block ends, after the attributes are set.
        using (var printer = SafePrinter.AddPrinter(PrinterName, PortName, PrinterDriver))
        {
            // Give a chance to finish
            Thread.Sleep(1000);

            Logger.LogInfo("Setting printer attributes");
            SetPrinterAttributes(printer);
            Logger.LogInfo($"Created printer {PrinterName}");
        }
    }

    private static void SetPrinterAttributes(SafePrinter printer)
    {
        try
        {
            Retryable.Retry(5, 10, () =>
            {
                var info = printer.GetPrinter();
                // Worked example: Attributes 0x841 becomes 0x041 once the bidi bit is cleared, and
                // stays 0x041 because the queued bit 0x1 is already set. Starting from 0x800, the
                // result is 0x001.
                info.Attributes &= ~PRINTER_ATTRIBUTE_ENABLE_BIDI;
                info.Attributes |= PRINTER_ATTRIBUTE_QUEUED;
                printer.SetPrinter(info, 0);
            });
        }
        catch (Exception ex)
        {
            Logger.LogError($"Unable to set print on spooled attribute on printer: {ex.Message}");
            // Do not rethrow because it is not worth aborting the installation for this
        }
    }
}
