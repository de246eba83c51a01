/*
 * Contract for a virtual printer port that can be started, stopped and deleted.
 */
using System.Collections.Generic;

namespace Model.VirtualPrinters
{
    public interface IVirtualPort
    {
        void Delete(string printerName);
        IEnumerable<string> PrinterNames { get; }
        void Start(Configuration configuration, object lck);
        void Stop();
    }
}
