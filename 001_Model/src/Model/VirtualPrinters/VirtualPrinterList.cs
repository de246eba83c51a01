/*
 * Bindable list of persistent objects that also starts and stops every entry implementing
 * IVirtualPort, ignoring all other entries. Start wraps each printer separately, so one failure is
 * logged and the remaining printers still start.
 */
using Model.Logging;
using Newtonsoft.Json;
using System.Linq;
using System.ComponentModel;
using System;
using System.Net.Sockets;

namespace Model.VirtualPrinters
{
    public class VirtualPrinterList : BindingList<PersistentObject>
    {
        public void RemoveAll(Func<PersistentObject, bool> predicate)
        {
            // Walks backwards so RemoveAt does not shift unvisited items; removing index 3 of 5
            // leaves indices 0 to 2 where they were.
            for (var i = Count - 1; i >= 0; i--)
            {
                var obj = this[i];
                if (predicate(obj))
                {
                    RemoveAt(i);
                }
            }
        }

        public void Replace(int index, PersistentObject obj)
        {
            this[index] = obj;
        }

        public void Stop()
        {
            // Printers stop one after another, and each Stop may block until that printer has
            // stopped.
            foreach (var virtualPrinter in this.OfType<IVirtualPort>())
            {
                virtualPrinter.Stop();
            }
        }

        public void Start(Configuration config, object lck)
        {
            foreach (var virtualPrinter in this.OfType<IVirtualPort>())
            {
                Start(virtualPrinter, config, lck);
            }
        }
        private void Start(IVirtualPort printer, Configuration config, object lck)
        {
            try
            {
                printer.Start(config, lck);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse && printer is AppDirectPort)
            {
                var directPort = (AppDirectPort)printer;
                var names = string.Join(", ", printer.PrinterNames);
                Logger.LogError("Unable to start virtual printer '" + names + "'.");
                Logger.LogError($"The port {directPort.PortNumber} is in use by another application.");
            }
            catch (Exception e)
            {
                // Any other start failure is logged with the printer names and the message, and is
                // not rethrown.
                var names = string.Join(", ", printer.PrinterNames);
                Logger.LogError("Unable to start virtual printer '" + names + "'");
                Logger.LogError(e.Message);
            }
        }
    }
}
