/*
 * Exposes the Windows port name and its printers' driver names.
 */
using System.Collections.Generic;

namespace Model.VirtualPrinters
{
    public interface IWin32Printer
    {
        IEnumerable<string> GetDrivers();
        string PortName { get; }
    }
}
