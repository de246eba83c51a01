/*
 * Runs the manager's printer and service commands: editing, deleting and converting virtual
 * printers, removing orphaned queues and ports, switching between Windows-service and foreground
 * hosting, and checking TCP port numbers. Every method works against the shared
 * ManagerProgram.Configuration. Printer edits, deletions and conversions run inside a
 * ProgressFormPresenter and end with Save(true). Edits and queue deletions call
 * CleanUpAccumulatedData first, so raw files no configured queue references are removed. Windows
 * printers and ports are reached through SafePrinter and CachingLocalPrintServer, and prompts use
 * MessageBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Model;
using Model.Logging;
using Model.Queues;
using Model.ServiceStatus;
using Model.Transactions;
using RawPrint;
using static System.Math;

namespace Manager.UI
{
    public static class UICommand
    {
        /// <summary>
        /// Edits a deep clone of the printer at index, so cancelling the dialog leaves the
        /// configuration untouched; only on OK is the clone written back to the same index and
        /// saved.
        /// </summary>
        public static void EditPrinter(Control window, int index)
        {
            var printer = ManagerProgram.Configuration
                                        .VirtualPrinters[index]
                                        .DeepClone();

            // The presenter is given the Win32 queue's first driver, or null for queues that are
            // not Win32 queues or that have no drivers.
            var configForm = new ConfigurationPresenter(new ConfigurationForm(),
                                                        printer, 
                                                        printer.GetPrinterDriver());
            if (DialogResult.OK != configForm.ShowDialog(window))
            {
                return;
            }

            var serviceControl = ServiceStatusManagerFactory.GetServiceControl();
            ManagerProgram.Configuration.VirtualPrinters[index] = printer;

            var progress = new ProgressFormPresenter("Saving virtual printer");
            progress.EnableQuitButton((o, e) => serviceControl.Kill());
            progress.Run(window, () =>
            {
                // Cleanup runs after the edited printer has replaced the old one, so files
                // referenced only by the old version become deletable.
                CleanUpAccumulatedData();
                ManagerProgram.Configuration.Save(true);
            });
        }

        /// <summary>
        /// Returns null when the printer is not an IWin32Queue; otherwise returns its first driver,
        /// or null if it has none.
        /// </summary>
        private static string GetPrinterDriver(this PersistentObject selectedPrinter)
        {
            var win32Queue = selectedPrinter as IWin32Queue;
            return !(selectedPrinter is IWin32Queue)
                ? null
                : win32Queue.GetDrivers().FirstOrDefault();
        }


        /// <summary>
        /// When called off the UI thread, it calls itself again through control.Invoke, so the
        /// prompt and the progress form run on the control's thread.
        /// </summary>
        public static void DeletePrinters(List<string> printerNames, List<IQueue> queues, Control control)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(new Action<List<string>, List<IQueue>, MainWindow>(DeletePrinters),
                    printerNames,
                    queues,
                    control);
                return;
            }

            var                     s = printerNames.Count > 1 ? "s" : "";
            var printerNamesAsString = String.Join(", ", printerNames);

            if (DialogResult.OK != MessageBox.Show($"Are you sure you want to delete the printer{s} {printerNamesAsString}?",
                                                   "Print Distributor",
                                                   MessageBoxButtons.OKCancel, 
                                                   MessageBoxIcon.Question))
            {
                return;
            }

            var progress = new ProgressFormPresenter("Deleting virtual printer");
            progress.Run(control, () =>
                                 {
                                     // Direct queues are removed from the configuration whole; any
                                     // other queue only loses those names from printerNames that
                                     // it contains.
                                     foreach (var queue in queues)
                                     {
                                         if (queue is DirectPrinterQueue direct)
                                         {
                                             ManagerProgram.Configuration
                                                           .VirtualPrinters
                                                           .Remove(direct);
                                             continue;
                                         }

                                         foreach (var printerName 
                                                  in printerNames.Where(pn => queue.PrinterNames.Contains(pn)))
                                         {
                                             queue.Delete(printerName);
                                         }

                                     }

                                     // Win32 queues left with no printers after the removals are
                                     // deleted and dropped. ToList takes a snapshot because Remove
                                     // changes VirtualPrinters during the loop.
                                     foreach (var queue 
                                              in ManagerProgram.Configuration
                                                               .VirtualPrinters
                                                               .OfType<IWin32Queue>()
                                                               .Cast<IQueue>()
                                                               .Where(s => !s.PrinterNames.Any())
                                                               .ToList())
                                     {
                                         queue.Delete();
                                         ManagerProgram.Configuration
                                                       .VirtualPrinters
                                                       .Remove((PersistentObject)queue);
                                     }

                                     CleanUpAccumulatedData();
                                     ManagerProgram.Configuration.Save(true);
                                 });
        }

        /// <summary>
        /// Collects the GUIDs found in the trees of IParent queues. It then deletes each .prn or
        /// .json file in the raw directory whose name is a GUID not in that set.
        /// </summary>
        public static void CleanUpAccumulatedData()
        {
            var guids = new List<Guid>();
            foreach (var container in ManagerProgram.Configuration.VirtualPrinters
                                                    .OfType<IParent>())
            {
                FindGuids(container, guids);
            }

            // A file is deleted only if all three filters pass. For example, <guid>.prn with an
            // unreferenced GUID is deleted, while a referenced GUID or a name like notes.prn is
            // kept. The extension comparison is case-sensitive, so .PRN files are kept.
            var filesToBeDeleted = Directory.EnumerateFiles(Paths.RawDirectory)
                                            .Where(path => guids.All(guid => guid.ToString() 
                                                                          != Path.GetFileNameWithoutExtension(path)))
                                            .Where(path =>   Path.GetExtension(path).Equals(".prn") 
                                                          || Path.GetExtension(path).Equals(".json"))
                                            .Where(path => Guid.TryParse(Path.GetFileNameWithoutExtension(path), out _));
            Logger.LogInfo("Cleaning up accumulated data.");
            foreach (var file in filesToBeDeleted)
            {
                Logger.LogInfo("Deleting accumulated file: " + file);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Depth-first walk that adds the Guid of each IHasGuid child. A child that has a Guid is
        /// not searched further; only IParent children without a Guid are descended into.
        /// </summary>
        private static void FindGuids(IParent parent, ICollection<Guid> guids)
        {
            foreach (var child in parent.Children)
            {
                if (child is IHasGuid hasGuid)
                {
                    guids.Add(hasGuid.Guid);
                    continue;
                }

                if (child is IParent p)
                {
                    FindGuids(p, guids);
                }
            }
        }

        /// <summary>
        /// Replaces a legacy NamedPipeQueue with a StandardQueue on the next free port from
        /// AppDirectBasePort. Each of the queue's printers is moved onto the new port before the
        /// configuration entry is swapped and saved.
        /// </summary>
        public static void ConvertLegacyPrinterToStandard(NamedPipeQueue legacyQueue, Control parent)
        {

            var progressFormPresenter = new ProgressFormPresenter("Converting legacy printers");
            progressFormPresenter.Run(parent, () =>
            {
                // The position is looked up so the standard queue can take the same slot; a queue
                // no longer in the configuration aborts the conversion with an
                // ApplicationException.
                var existingLegacyIndex = ManagerProgram.Configuration.VirtualPrinters.IndexOf(legacyQueue);
                if (existingLegacyIndex == -1)
                {
                    throw new ApplicationException("Couldn't find printer when converting legacy to standard.");
                }

                var port       = ManagerProgram.Configuration.GetNextAvailablePortNumber(ManagerProgram.Configuration.Options.AppDirectBasePort);
                // The new queue takes over the legacy queue's Children. Its port name is the fixed
                // prefix followed by the number, e.g. port 9101 gives a name ending in port_9101.
                var standardQueue = new StandardQueue
                {
                    Children   = legacyQueue.Children,
                    PortNumber = port,
                    PortName   = "com.printdistributor.port_" + port,
                };

                var portCreator = new TcpipPortCreator
                {
                    PortNumber = standardQueue.PortNumber,
                    PortName = standardQueue.PortName
                };
                // The TCP/IP port is created before any printer is pointed at it. If a printer
                // update below throws, Undo reverses the port creation and the exception is
                // rethrown before the configuration is changed.
                portCreator.Do();
                try
                {
                    // Change printers on from legacy port to standard port
                    foreach (var printerName in legacyQueue.PrinterNames)
                    {
                        Logger.LogTrace($"Setting port for {printerName}");
                        // Each printer is opened with administer access, which SetPrinter needs to
                        // change its port.
                        var pd = new PRINTER_DEFAULTS
                        {
                            DesiredPrinterAccess = ACCESS_MASK.STANDARD_RIGHTS_REQUIRED
                                                   | PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE
                                                   | PRINTER_ACCESS_MASK.PRINTER_ACCESS_ADMINISTER,
                            pDatatype = "RAW"
                        };
                        using (var printer = SafePrinter.OpenPrinter(printerName, ref pd))
                        {
                            var info = printer.GetPrinter();
                            Logger.LogTrace($"Old port name(s): {info.pPortName}");
                            // pPortName can list several ports separated by commas, so only the
                            // legacy port's text is swapped and any other entries stay.
                            info.pPortName = info.pPortName.Replace(legacyQueue.PortName,
                                                     standardQueue.PortName);
                            Logger.LogTrace($"New port name(s): {info.pPortName}");
                            printer.SetPrinter(info, 0);
                        }
                        Logger.LogInfo($"Set port on printer {printerName}");
                    }
                }
                catch
                {
                    portCreator.Undo();
                    throw;
                }

                // Replace legacy with standard
                ManagerProgram.Configuration.VirtualPrinters[existingLegacyIndex] = standardQueue;

                // The configuration is saved before the legacy port is deleted. A failure to
                // delete that port is only logged as a warning and does not undo the conversion.
                ManagerProgram.Configuration.Save(true);
                try
                {
                    SafePrinter.DeletePort(legacyQueue.PortName);
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Couldn't delete port: {legacyQueue.PortName}");
                }

                Logger.LogInfo($"Completed converting legacy virtual printer to standard.");
            });
        }


        /// <summary>
        /// Thread entry point that takes the owning Control as an object. It returns at once if the
        /// print spooler is not running; otherwise it finds orphans on the calling thread, then
        /// prompts and deletes through control.Invoke.
        /// </summary>
        public static void DeleteOrphansThread(object obj)
        {
            var control = (Control) obj;

            if (!PrintSpoolerService.IsSpoolerRunning())
            {
                return;
            }

            // A configured Win32 queue is orphaned when no Windows printer lists its port.
            var orphanedWin32PrinterQueues = ManagerProgram.Configuration.VirtualPrinters
                                                             .OfType<IWin32Queue>()
                                                             .Where(win32PrinterQueue => IsOrphanedPrinter(win32PrinterQueue))
                                                             .ToList();
            // Candidates are ports with the application's TCP prefix or a named-pipe prefix that
            // no configured Win32 queue uses. The query is lazy, so it is enumerated inside the
            // Invoke callback.
            var orphanedPrinterPorts = SafePrinter.EnumPorts()
                                                  .Where(port => port.Name.StartsWith("com.printdistributor.port_")
                                                                 || port.Name.StartsWith(@"\\.\pipe\"))
                                                  .Where(IsOrphanedPrinterPort);
            control.Invoke(new Action((() =>
            {
                DeleteOrphanedQueues(orphanedWin32PrinterQueues, control);
                DeleteOrphanedWindowsPortsAndPrinters(orphanedPrinterPorts, control);
            })));
        }

        /// <summary>
        /// Asks once per orphaned queue. Each Yes deletes the queue, removes it from the
        /// configuration, cleans up raw files and saves, each in its own progress run.
        /// </summary>
        private static void DeleteOrphanedQueues(List<IWin32Queue> orphanedWin32PrinterQueues, Control control)
        {
            foreach (var orphanedQueue in orphanedWin32PrinterQueues)
            {
                var question = $"The port {orphanedQueue.PortName} has no printers defined, would you like to delete it?";

                if (DialogResult.Yes != MessageBox.Show(control, question, "Print Distributor",
                                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                {
                    continue;
                }

                var progress = new ProgressFormPresenter("Deleting virtual printer");
                progress.Run(control, () =>
                {
                    (orphanedQueue as IQueue)?.Delete();
                    ManagerProgram.Configuration.VirtualPrinters.Remove((PersistentObject)orphanedQueue);
                    CleanUpAccumulatedData();
                    ManagerProgram.Configuration.Save(true);
                });
            }
        }

        /// <summary>
        /// For each orphaned port, the prompt lists the printers still attached to it. On Yes,
        /// those printers are deleted first and then the port.
        /// </summary>
        private static void DeleteOrphanedWindowsPortsAndPrinters(IEnumerable<PORT_INFO_1> orphanedPorts, Control control)
        {
            foreach (var port in orphanedPorts)
            {
                var printerNames = GetPrinterNames(port.Name);

                var question = $"The port {port.Name} has no configuration defined, would you like to delete it and its associated printer(s)?";
                if (printerNames.Any())
                {
                    question += "\n\n" + string.Join("\n", printerNames);
                }

                if (DialogResult.Yes != MessageBox.Show(control, question, "Print Distributor",
                                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                {
                    continue;
                }

                DeletePortAndPrinters(printerNames, port.Name, control);
            }
        }

        /// <summary>
        /// A printer matches when portName is one exact entry of its comma-separated pPortName,
        /// e.g. "P1,P2" matches P2 but not P.
        /// </summary>
        private static List<string> GetPrinterNames(string portName) =>
            CachingLocalPrintServer
               .GetPrinters()
               .Where(printer => printer.pPortName
                                        .Split(',')
                                        .Contains(portName))
               .Select(printer => printer.pPrinterName)
               .ToList();
       

        /// <summary>
        /// Printers are deleted before the port. The using declaration disposes each printer handle
        /// at the end of its loop pass.
        /// </summary>
        private static void DeletePortAndPrinters(IEnumerable<string> printerNames, string portName, Control control)
        {
            var progress = new ProgressFormPresenter("Deleting printers and port");
            progress.Run(control, () =>
            {
                foreach (var printerName in printerNames)
                {
                    Logger.LogInfo($"Deleting printer {printerName}");
                    var pd = new PRINTER_DEFAULTS
                    {
                        DesiredPrinterAccess = ACCESS_MASK.STANDARD_RIGHTS_REQUIRED
                                               | PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE
                                               | PRINTER_ACCESS_MASK.PRINTER_ACCESS_ADMINISTER,
                    };

                    using var printer = SafePrinter.OpenPrinter(printerName, ref pd);
                    printer.Delete();
                }

                Logger.LogInfo($"Deleting port {portName}");
                SafePrinter.DeletePort(portName);
            });
        }

        /// <summary>
        /// True when no configured Win32 queue has this port's name; with no Win32 queues
        /// configured, every candidate port counts as orphaned.
        /// </summary>
        private static bool IsOrphanedPrinterPort(PORT_INFO_1 port)
        {
            return ManagerProgram.Configuration.VirtualPrinters
                                 .OfType<IWin32Queue>()
                                 .All(win32Printer => win32Printer.PortName != port.Name);
        }

        /// <summary>
        /// True when no printer from the cached print server lists this queue's port among its
        /// comma-separated port names.
        /// </summary>
        private static bool IsOrphanedPrinter(IWin32Queue port)
        {
            return !CachingLocalPrintServer.GetPrinters()
                                           .Any(queue => queue.pPortName
                                                              .Split(',')
                                                              .Contains(port.PortName));
        }

        /// <summary>
        /// Moves hosting from the Windows service to the foreground service. It stops and
        /// uninstalls the service, waits for removal, turns foreground auto-start on, resets config
        /// file permissions and starts the foreground service.
        /// </summary>
        public static void RemoveService()
        {
            if (!WindowsServiceInstaller.IsServiceInstalled())
            {
                return;
            }

            Logger.LogInfo("Uninstalling Windows service.");
            var windowsServiceControl = new WindowsServiceControl();
            windowsServiceControl.Stop();
            windowsServiceControl.WaitForStopped();
            WindowsServiceInstaller.Uninstall();
            var i = 0;
            // Polls with doubling sleeps of 1, 2, 4 … 16384 ms, at most 15 times and about 33
            // seconds in total. It then continues even if the service still shows as installed.
            while (i < 15 && WindowsServiceInstaller.IsServiceInstalled())
            {
                Logger.LogInfo("Waiting for service to uninstall");
                Thread.Sleep((int)Pow(2, i++));
            }

            if (!ForegroundServiceStartup.GetAutoStart())
            {
                ForegroundServiceStartup.SetAutoStart();
            }

            Paths.SetConfigFilePermissions();
            new ForegroundServiceControl().Start();
        }

        /// <summary>
        /// Moves hosting to the Windows service. Without admin rights it relaunches elevated with
        /// --install-service, passing closable to Elevate, and returns; it also returns if the
        /// service is already installed.
        /// </summary>
        public static void InstallService(IClosable closable)
        {
            Logger.LogTrace("Checking elevation");

            if (!ElevationManager.IsRunAsAdmin())
            {
                ElevationManager.Elevate("--install-service", closable);
                return;
            }

            if (WindowsServiceInstaller.IsServiceInstalled())
            {
                Logger.LogInfo("Service already installed");
                return;
            }

            // A running foreground service is stopped and waited for before the Windows service is
            // installed and started.
            var foreground = new ForegroundServiceControl();

            if (foreground.IsRunning())
            {
                Logger.LogInfo("Stopping foreground service");
                foreground.Stop();
                Logger.LogTrace("Waiting for service to stop");
                foreground.WaitForStopped();
                Logger.LogTrace("Wait completed");
            }

            Logger.LogInfo("Installing Windows service.");

            // The service executable is expected beside the running assembly; if the directory is
            // null, Path.Combine yields just the file name.
            WindowsServiceInstaller.Install(Path.Combine(
                                                         Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ""
                                                       , "PrintDistributorWindowsService.exe"));
            // The reverse of RemoveService: foreground auto-start is turned off when it is set.
            if (ForegroundServiceStartup.GetAutoStart())
            {
                ForegroundServiceStartup.SetAutoStart(false);
            }

            Paths.SetConfigFilePermissions();
            ServiceStatusManagerFactory.GetServiceControl().Start();
        }

        /// <summary>
        /// Asks the port monitor of each port with the application's TCP prefix, through an XcvPort
        /// handle, for its configuration. It compares the reported port number with the number in
        /// the port name; a mismatch is only logged.
        /// </summary>
        internal static void HandleMisconfiguredTcpPorts()
        {
            var pd = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.SERVER_ACCESS_ADMINISTER,
                pDatatype            = string.Empty,
                pDevMode             = IntPtr.Zero
            };

            var ports = SafePrinter.EnumPorts()
                                   .Where(port => port.Name.StartsWith("com.printdistributor.port_"));

            uint needed = 0;
            foreach (var port in ports)
            {
                // The suffix is compared as text, e.g. a port whose name ends in 9101 but whose
                // monitor reports 9100 is logged as misconfigured.
                var num = port.Name.Substring("com.printdistributor.port_".Length);
                // The ",XcvPort <name>" form opens the port monitor rather than a printer, which
                // XcvData needs; pd requests SERVER_ACCESS_ADMINISTER.
                using var printer = SafePrinter.OpenPrinter($",XcvPort {port.Name}", ref pd);
                var configInfo = new CONFIG_INFO_DATA_1 {dwVersion = 1};
                var size       = Marshal.SizeOf(configInfo);
                var p1         = Marshal.AllocHGlobal(size);

                try
                {
                    // The version-1 input structure is marshalled into unmanaged memory for
                    // GetConfigInfo, and the outer finally frees that buffer.
                    Marshal.StructureToPtr(configInfo, p1, false);
                    var outputsize = Marshal.SizeOf<PORT_DATA_1>();
                    var p2         = Marshal.AllocHGlobal(outputsize);
                    try
                    {
                        printer.XcvData("GetConfigInfo", p1, (uint) size, p2, (uint) outputsize, out needed);
                        var outputstruct = Marshal.PtrToStructure<PORT_DATA_1>(p2);
                        if (num != outputstruct.dwPortNumber.ToString())
                        {
                            Logger.LogError($"The port number on port {port.Name} has been incorrectly set to {outputstruct.dwPortNumber}.");
                            Logger.LogInfo("See http://www.docs-site.example/2022/03/04/lexmark-universal-driver.html for more details.");
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(p2);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(p1);
                }
            }
        }
    }
}
