/*
 * Builds and restores backup archives. Backup writes a zip holding the configuration, a JSON list
 * of printer mappings and, optionally, log files and a system report. Restore accepts either a
 * legacy XML file or such a zip. It resolves any printer drivers that are not installed through
 * the presenter, clears the existing virtual printers after the user confirms, then creates the
 * ports and finally the printers. Restore returns the loaded configuration; it can return early if
 * the user backs out at either prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Model.Logging;
using Model.Queues;
using Model.Transactions;
using Newtonsoft.Json;

namespace Model
{
    public static class BackupHelper
    {
        private const string ConfigFileName = "configuration.xml";
        private const string MappingsFileName = "mappings.json";

        public static void Backup(string fileName, Configuration configuration, bool includeLogFiles)
        {
            // The archive is built in a temporary file. The inner using must close before the copy
            // so the zip's central directory has been written and the copied file is complete.
            using (var tmp = new TemporaryFile())
            {
                using (var archive = ZipFile.Open(tmp.Path, ZipArchiveMode.Update))
                {
                    BackupConfiguration(configuration, archive);

                    BackupPrinterMappings(archive);
                    if (includeLogFiles)
                    {
                        BackupFile(archive, Paths.ServiceLogFile);
                        BackupFile(archive, Paths.ConsoleLogFile);
                        BackupFile(archive, Paths.InstallLogFile);
                        BackupSysInfo(archive);
                    }
                }
                // The old file is deleted first because File.Copy without the overwrite flag fails
                // if the target already exists.
                File.Delete(fileName);
                File.Copy(tmp.Path, fileName);

                Logger.LogInfo("Backup completed.");
            }
        }

        /// <summary>
        /// Runs msinfo32 with /report into a temporary file and waits up to 300000 ms (five
        /// minutes). Only a report from a process that finished in time is added, as sysinfo.txt.
        /// Every failure is logged rather than thrown, so the rest of the backup still completes.
        /// </summary>
        private static void BackupSysInfo(ZipArchive archive)
        {
            try
            {
                using (var tmp = new TemporaryFile())
                {
                    using var process = new Process
                    {
                        StartInfo =
                        {
                            Arguments = $"/report \"{tmp.Path}\"",
                            FileName = "msinfo32.exe",
                            ErrorDialog = false,
                            WindowStyle = ProcessWindowStyle.Minimized,
                            UseShellExecute = true
                        }
                    };
                    if (!process.Start())
                    {
                        Logger.LogError($"Unable to start {process.StartInfo.FileName}");
                        return;
                    }
                    if (process.WaitForExit(300000))
                    {
                        BackupFile(archive, tmp.Path, "sysinfo.txt");
                    }
                    else
                    {
                        Logger.LogWarning("msinfo32.exe failed to exit in time.");
                        // On timeout the process is killed and no report is added.
                        process.Kill();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError($"Failure backing up system information: {exception}");
            }
        }

        /// <summary>
        /// The entry name defaults to the source file's name. A missing source file is skipped
        /// silently. FileShare.ReadWrite allows reading logs that another process still has open
        /// for writing.
        /// </summary>
        private static void BackupFile(ZipArchive archive, string path, string destinationName = null)
        {
            var name = destinationName ?? Path.GetFileName(path);
            if (name == null)
            {
                throw new ApplicationException("Name not set for entry in backup.");
            }
            if (File.Exists(path))
            {
                using (var target = archive.CreateEntry(name).Open())
                {
                    using (var source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }

        private static void BackupConfiguration(Configuration configuration, ZipArchive archive)
        {
            using (var stream = archive.CreateEntry(ConfigFileName).Open())
            {
                configuration.Save(stream);
            }
        }

        private static void BackupPrinterMappings(ZipArchive archive)
        {
            // Only printers with at least one port matching IsPDPort are saved. ReadMappings reads
            // this same entry name back.
            var mappings =
                CachingLocalPrintServer.GetPrinters()
                    .Select(printer => new PrinterMapping(printer.pPrinterName))
                    .Where(HasPDPort)
                    .ToList();
            using (var stream = archive.CreateEntry(MappingsFileName).Open())
            using (var sw = new StreamWriter(stream))
            {
                var serializer = new JsonSerializer {Formatting = Formatting.Indented};
                serializer.Serialize(sw, mappings);
            }
        }

        private static bool HasPDPort(PrinterMapping mapping)
        {
            return mapping.PortNames.Any(IsPDPort);
        }

        /// <summary>
        /// The two accepted prefix forms match the two branches in Restore: the pipe form creates a
        /// named-pipe port, and the other form creates a TCP/IP port numbered by its trailing
        /// "_digits".
        /// </summary>
        private static bool IsPDPort(string portName)
        {
            return portName.StartsWith("com.printdistributor.port_") || portName.StartsWith("\\\\.\\pipe\\com.printdistributor.port\\");
        }

        /// <summary>
        /// Throws if driverPresenter is null. If the driver dialog returns anything but OK, the
        /// passed configuration is returned before anything has been deleted. If the user declines
        /// removal of the existing printers, null is returned.
        /// </summary>
        public static Configuration Restore(string fileName, Configuration configuration, ISelectAlternateDriverFormPresenter driverPresenter)
        {
            if (driverPresenter == null)
            {
                throw new ArgumentNullException(nameof(driverPresenter));
            }
            Configuration config;
            List<PrinterMapping> mappings;
            // The format is detected by attempting an XML parse; any file that is not XML is
            // treated as a zip.
            if (IsXmlFile(fileName))
            {
                using (var fs = File.OpenRead(fileName))
                {
                    var value = System.Xml.Linq.XElement.Load(fs);
                    config = LegacyConfigReader.Read<Configuration>(value);
                    mappings = LegacyConfigReader.ReadMappings(value);
                }
            }
            else
            {
                using (var archive = ZipFile.OpenRead(fileName))
                {
                    config = ReadConfig(archive);
                    mappings = ReadMappings(archive);
                }
            }

            // Maps a missing driver name to the replacement chosen with DoForAll, so later
            // mappings that name the same missing driver are not prompted again.
            var pathLookup = new Dictionary<string, string>();
            var driverNames = SafePrinter.EnumPrinterDrivers().Select(di2 => di2.pName).ToList();
            foreach (var mapping in mappings)
            {
                // Mappings whose driver is already installed are kept unchanged.
                if (driverNames.Contains(mapping.PrinterDriver))
                {
                    continue;
                }
                if (pathLookup.ContainsKey(mapping.PrinterDriver))
                {
                    mapping.PrinterDriver = pathLookup[mapping.PrinterDriver];
                    continue;
                }

                // Prompt user to select another driver
                driverPresenter.RequestedDriver = mapping.PrinterDriver;
                driverPresenter.PrinterName = mapping.PrinterName;
                // A null result, or any result other than OK, aborts the restore.
                if (driverPresenter.Invoke(new Func<DialogResult>(driverPresenter.Show)) as DialogResult? != DialogResult.OK)
                {
                    return configuration;
                }

                // Fetch the latest list of drivers.
                driverNames = SafePrinter.EnumPrinterDrivers().Select(di2 => di2.pName).ToList();
                if (driverPresenter.DoForAll)
                {
                    // The key must be the original driver name, so this line has to come before
                    // the reassignment below.
                    pathLookup[mapping.PrinterDriver] = driverPresenter.Driver;
                }
                mapping.PrinterDriver = driverPresenter.Driver;
            }

            // Deletion and the confirmation prompt happen only when the current configuration
            // already has virtual printers.
            if (configuration.VirtualPrinters.Any())
            {
                var result = MessageBox.Show(
                    "Restoring a backup will remove all the existing printers first, would you like to continue?",
                    "Print Distributor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    return null;
                }
                DeleteExistingPrinters(configuration);
            }

            // Ports are deduplicated because several printers can share one; each distinct port is
            // created once.
            foreach (var portName in mappings.SelectMany(mapping => mapping.PortNames).Distinct().ToList())
            {
                try
                {
                    if (portName.StartsWith("\\\\.\\pipe\\"))
                    {
                        new NamedPipePortCreator {PortName = portName}.Do();
                    }
                    else
                    {
                        // The port number is the text after the last underscore; for example,
                        // "name_9100" gives 9100. A non-numeric suffix makes int.Parse throw, and
                        // that exception is not caught here.
                        var index = portName.LastIndexOf("_", StringComparison.Ordinal);
                        new TcpipPortCreator
                        {
                            PortName = portName,
                            PortNumber = int.Parse(portName.Substring(index + 1))
                        }.Do();
                    }
                }
                catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 87)
                {
                    Logger.LogError($"Port {portName} already exists");
                }
            }

            // Printers are created only after every port exists. Several ports are passed as a
            // single comma-separated string.
            foreach (var mapping in mappings)
            {
                new PrinterCreator
                {
                    PrinterName = mapping.PrinterName,
                    PrinterDriver = mapping.PrinterDriver,
                    PortName = string.Join(",", mapping.PortNames)
                }.Do();
            }

            return config;
        }

        /// <summary>
        /// Any exception from opening or parsing counts as "not XML", so an unreadable file falls
        /// through to the zip path, which then raises its own error.
        /// </summary>
        private static bool IsXmlFile(string fileName)
        {
            try
            {
                using (var fileStream = File.OpenRead(fileName))
                {
                    System.Xml.Linq.XElement.Load(fileStream);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static List<PrinterMapping> ReadMappings(ZipArchive archive)
        {
            // A backup without the mappings entry fails with ApplicationException.
            using (var stream = (archive.GetEntry(MappingsFileName) ?? throw new ApplicationException("Unable to retrieve mappings file from backup.")).Open())
            using (var sr = new StreamReader(stream))
            using (var jsonReader = new JsonTextReader(sr))
            {
                var serializer = new JsonSerializer();
                return serializer.Deserialize<List<PrinterMapping>>(jsonReader);
            }
        }

        private static Configuration ReadConfig(ZipArchive archive)
        {
            using (var stream = (archive.GetEntry(ConfigFileName) ?? throw new ApplicationException("Unable to retrieve configuration file from backup.")).Open())
            {
                return Configuration.Load(stream);
            }
        }

        /// <summary>
        /// Repeatedly takes the first IQueue, deletes it, removes it and saves after each removal.
        /// The loop ends when no IQueue is left; virtual printers that are not IQueue remain.
        /// </summary>
        private static void DeleteExistingPrinters(Configuration configuration)
        {
            while (true)
            {
                var queue = configuration.VirtualPrinters.OfType<IQueue>().FirstOrDefault();
                if (queue == null)
                {
                    break;
                }
                queue.Delete(null);
                configuration.VirtualPrinters.Remove(queue as PersistentObject);
                configuration.Save(false);
            }
        }
    }
}
