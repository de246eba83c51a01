/*
 * Creates a virtual printer whose output goes to a TCP/IP port on 127.0.0.1. Two dialogs collect
 * the printer name, driver and configuration. The port and the printer are then created behind a
 * progress dialog. The port number is the first one at or above the configured base that no
 * loopback TCP/IP printer port with Protocol 1 already uses, as found through WMI. Create removes
 * the port again if creating the printer fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Manager.Initialisers;
using Manager.UI;
using Model;
using Model.Output;
using Model.Transactions;
using Model.VirtualPrinters;

namespace Manager.Initialisers
{
    public class AppDirectPrinterInitialiser : IInitialiser
    {
        /// <summary>
        /// These are public and assignable, so other creators can be swapped in. Create overwrites
        /// their properties before each Do, so the same instances are reused on every call.
        /// </summary>
        public IPortCreator PortCreator = new TcpipPortCreator();
        public IPrinterCreator PrinterCreator = new PrinterCreator();

        public bool Initialise(object obj, System.Windows.Forms.Form owner, string driverName)
        {
            var presenter = new VirtualPrinterPresenter();
            if (presenter.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;

            // The type check comes after the first dialog, so a wrong object still shows that
            // dialog and then returns false.
            var appDirect = obj as AppDirectPort;
            if (appDirect == null) return false;

            appDirect.NewPrinterName = presenter.PrinterName;
            // The port is picked before the configuration dialog opens, so that dialog already
            // sees the number.
            appDirect.PortNumber = GetNextFreePort(ManagerProgram.Configuration.Options.AppDirectBasePort);

            var configurationPresenter = new ConfigurationPresenter(new ConfigurationForm(), appDirect, presenter.DriverName);
            if (configurationPresenter.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;
            
            var progressPresenter = new ProgressFormPresenter("Creating virtual printer");
            progressPresenter.DisableQuitButton();
            progressPresenter.Run(owner, () =>
            {
                // PortName is set only after Create returns, so a failed creation leaves it
                // unchanged.
                appDirect.PortName = Create(presenter.PrinterName, presenter.DriverName, appDirect.PortNumber);
            });

            return true;
        }

        /// <summary>
        /// The port is created first, and removed if the printer cannot be created, so no orphan
        /// port is left behind. If the port itself fails, the exception propagates and there is
        /// nothing to undo.
        /// </summary>
        public string Create(string name, string driver, int port)
        {
            PortCreator.PortNumber = port;
            PortCreator.PortName = $@"com.printdistributor.port_{port}";
            PortCreator.Do();
            PrinterCreator.PrinterName = name;
            PrinterCreator.PortName = PortCreator.PortName;
            PrinterCreator.PrinterDriver = driver;
            try
            {
                PrinterCreator.Do();
            }
            catch (Exception)
            {
                PortCreator.Undo();
                throw;
            }
            return PortCreator.PortName;
        }

        public static int GetNextFreePort(int basePort)
        {
            var ports = GetPortNumbers().ToList();
            // Linear probe: with base 9100 and ports 9100 and 9101 taken, it returns 9102. Gaps
            // below a taken number are reused.
            while (ports.Contains(basePort)) { basePort++; }
            return basePort;
        }

        static IEnumerable<int> GetPortNumbers()
        {
            return GetLoopbackPorts().Select(mo => Convert.ToInt32(mo["PortNumber"]));
        }

        private static IEnumerable<ManagementObject> GetLoopbackPorts()
        {
            var connectionOptions = new ConnectionOptions();
            var managementScope = new ManagementScope(@"root\CIMV2", connectionOptions);
            managementScope.Connect();
            // Only loopback ports with Protocol 1 are counted. Numbers used by ports on other
            // hosts or protocols are not seen and may be handed out again.
            var objectQuery = new ObjectQuery("SELECT * FROM Win32_TCPIPPrinterPort WHERE Protocol='1' AND HostAddress='127.0.0.1'");
            using (var managementObjectSearcher = new ManagementObjectSearcher(managementScope, objectQuery))
            using (var managementObjects = managementObjectSearcher.Get())
                return managementObjects.OfType<ManagementObject>().ToList();
        }

        public Type Type => typeof (AppDirectPort);
    }
}
