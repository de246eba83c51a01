using System;
using System.Net.Sockets;
using System.Threading;
using Model.Logging;

namespace Model.Queues
{
    public partial class VirtualPrinterList
    {
        /// <summary>
        /// Starts one queue and never rethrows. Every failure is logged instead, so a queue that
        /// fails to start does not abort the caller.
        /// </summary>
        private void Start(IQueue printer, Configuration config, SemaphoreSlim semaphore)
        {
            try
            {
                printer.Start(config, semaphore);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse && printer is DirectPrinterQueue directQueue)
            {
                // A port clash on a direct queue gets its own message naming the port. Every other
                // failure, including a port clash on another queue type, goes to the generic
                // handler below.
                var names = string.Join(", ", printer.PrinterNames);
                Logger.LogError("Unable to start virtual printer '" + names + "'.");
                Logger.LogError($"The port {directQueue.PortNumber} is in use by another application.");
            }
            catch (Exception e)
            {
                var names = string.Join(", ", printer.PrinterNames);
                Logger.LogError("Unable to start virtual printer '" + names + "'");
                Logger.LogError(e.Message);
            }
        }
    }
}
