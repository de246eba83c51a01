// Stand-in for WPF's System.Printing (absent from Mono): the local print server's default print
// queue, asked of the spooler with GetDefaultPrinterW.
namespace System.Printing
{
    using System.Runtime.InteropServices;
    using System.Text;

    public class PrintQueue : IDisposable
    {
        internal PrintQueue(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public void Dispose()
        {
        }
    }

    public class LocalPrintServer : IDisposable
    {
        public PrintQueue DefaultPrintQueue
        {
            get
            {
                var size = 256;
                var name = new StringBuilder(size);
                return GetDefaultPrinterW(name, ref size) ? new PrintQueue(name.ToString()) : null;
            }
        }

        /// <summary>
        /// Releases nothing, unlike System.Printing, whose Dispose frees unmanaged resources.
        /// </summary>
        public void Dispose()
        {
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinterW(StringBuilder name, ref int size);
    }
}
