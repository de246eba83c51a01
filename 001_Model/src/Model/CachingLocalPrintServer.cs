/*
 * Returns the local printer list. With EnableCache off, it enumerates on every call. With it on,
 * the first call fills the list under the lock, and later calls return that same list instance
 * until Reset clears it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Model
{
    public static class CachingLocalPrintServer
    {
        private static List<PRINTER_INFO_5> _queues;
        private static readonly object Lock = new object();
        public static volatile bool EnableCache;

        public static List<PRINTER_INFO_5> GetPrinters()
        {
            if (!EnableCache)
            {
                return SafePrinter.EnumLocalPrinters<PRINTER_INFO_5>().ToList();
            }
            lock (Lock)
            {
                if (_queues == null)
                {
                    _queues = SafePrinter.EnumLocalPrinters<PRINTER_INFO_5>().ToList();
                }
                return _queues;
            }
        }

        public static void Reset()
        {
            lock (Lock)
            {
                _queues = null;
            }
        }
    }
}
