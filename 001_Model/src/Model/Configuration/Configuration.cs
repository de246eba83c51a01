/*
 * Holds the set of virtual printers and the options, and reads and writes them as XML in a config
 * file. Load prefers the current file, falls back to the legacy reader, or starts with an empty
 * configuration, and after deserializing it converts old VBScript actions. SaveToFile writes a
 * temporary file and then copies it over the real one. Load and SaveToFile both run their file
 * work through the same named system mutex. Before the printers start, their port assignments are
 * checked for clashes, and any clash stops startup.
 */
using Model.Actions.Script;
using Model.Logging;
using Model.Queues;
using Model.ServiceStatus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Model
{
  public class Configuration : PersistentObject
  {
    public Configuration()
    {
      // Set here so that a configuration without printers still has a non-null list to enumerate.
      this.VirtualPrinters = new VirtualPrinterList();
    }

    public VirtualPrinterList VirtualPrinters { get; set; }

    public Options Options { get; set; } = new Options();

    public static Configuration Load()
    {
      Configuration result = null;
      using var mutex = GetMutex();
      mutex.Do(() =>
      {
        // The current file wins. The legacy file is read only when the current one is absent, and
        // when neither exists a default configuration is returned.
        if (!File.Exists(Paths.ConfigFile))
        {
          if (File.Exists(Paths.LegacyConfigFile))
          {
            result = Configuration.LoadLegacyConfigFile();
            return;
          }
          result = new Configuration();
          return;
        }
        using (FileStream fileStream = File.OpenRead(Paths.ConfigFile))
        {
          Configuration configuration = Configuration.Load(fileStream);
          result = configuration;
          // Only this path applies the stored logging level; the legacy and default paths leave
          // the logger level unchanged.
          Logger.Level = configuration.Options.Level;
        }
      });
      return result;
    }

    /// <summary>
    /// Load a legacy (version 1) config file
    /// </summary>
    /// <returns></returns>
    private static Configuration LoadLegacyConfigFile()
    {
      using (FileStream fileStream = File.OpenRead(Paths.LegacyConfigFile))
      {
        return LegacyConfigReader.Read<Configuration>(XElement.Load(fileStream));
      }
    }

    /// <summary>
    /// Load version 2 config file
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public static Configuration Load(Stream stream)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(Configuration));
      var result = xmlSerializer.Deserialize(stream) as Configuration;
      UpdateLegacyObjects(result);
      return result;
    }

    /// <summary>
    /// Update objects that came from legacy versions
    /// </summary>
    /// <param name="config"></param>
    public static void UpdateLegacyObjects(Configuration config)
    {
      foreach (var vp in config.VirtualPrinters)
      {
        UpdateLegacyObjects((IParent)vp);
      }
    }

    /// <summary>
    /// Walks the children by index so that a VBScript script can be replaced in the same slot.
    /// Replaced entries are not descended into, while any other child that is itself a parent is
    /// searched recursively.
    /// </summary>
    private static void UpdateLegacyObjects(IParent parent)
    {
      for (int i = 0; i < parent.Children.Count; i++)
      {
        var po = parent.Children[i];
        var script = po as Script;
        // We removed support for VBScript -> PowerShell is the only supported scripting language on Windows now
        if (script != null && script.Language == ScriptLanguage.VBScript)
        {
          Logger.LogTrace("Upgrading Script action to PowerShell action");
          // Only Title and Code are carried over to the new PowerShell action.
          parent.Children[i] = new Actions.PowerShellAction
          {
            Title = script.Title,
            Code = script.Code
          };
        }
        else if (po is IParent) // in case a Virtual Printer is inside a Virtual Printer
        {
          UpdateLegacyObjects((IParent)po);
        }
      }
    }

    public void Save(bool restartService)
    {
      // The service is stopped only when a restart is requested and the service is already
      // running; otherwise the file is written directly.
      if (restartService && ServiceStatusManagerFactory.GetServiceStatusManager().IsRunning())
      {
        IServiceControl serviceControl = ServiceStatusManagerFactory.GetServiceControl();
        serviceControl.Stop();
        serviceControl.WaitForStopped();
        try
        {
          this.SaveToFile();
        }
        finally
        {
          // Sits in finally so the service is started again even if writing the file throws.
          serviceControl.Start();
        }
      }
      else
      {
        this.SaveToFile();
      }
    }

    public void SaveToFile()
    {
      using (var mutex = GetMutex())
        mutex.Do(() =>
        {
          // Serializing into a side file first means a serialization failure leaves the existing
          // config file as it was.
          string tmpFile = Paths.ConfigFile + ".tmp";
          using (FileStream fileStream = File.Create(tmpFile))
          {
            this.Save(fileStream);
          }
          File.Copy(tmpFile, Paths.ConfigFile, true); // best effort atomic replacement
          File.Delete(tmpFile);
          Paths.SetConfigFilePermissions();

          // Lets a changed logging level take effect in this process without reloading.
          Logger.Level = Options.Level;
        });
    }

    public void Save(Stream stream)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(Configuration));
      xmlSerializer.Serialize(stream, this);
    }

    public void StopAll()
    {
      VirtualPrinters.Stop();
    }

    public void StartAll(SemaphoreSlim semaphore)
    {
      // ToList runs the lazy check once. Every clash is logged before the throw, so no printer is
      // started if any clash exists.
      var ports = CheckForClashingPorts().ToList();
      foreach (var port in ports)
      {
        Logger.LogError(port);
      }
      if (ports.Any())
      {
        throw new Exception("Unable to start server because of clashing IP ports.");
      }
      VirtualPrinters.Start(this, semaphore);
    }

    public void FillContext(Context context)
    {
      Options.FillContext(context);
      long sn = SerialNumber.GetSerialNumber();
      // The same serial number is stored under two keys, so either name resolves in the context.
      context.SetValue("SerialNumber", sn);
      context.SetValue("SN", sn);
    }

    private static Mutex GetMutex()
    {
      // Granting full control to the World SID lets processes under any account open this same
      // Global mutex.
      MutexAccessRule mar = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
      MutexSecurity ms = new MutexSecurity();
      ms.AddAccessRule(mar);
      return new Mutex(false, @"Global\com.printdistributor.config", out _, ms);
    }

    /// <summary>
    /// Counts up from basePort past every port already in use; for example, with 9100 and 9101
    /// taken, a basePort of 9100 returns 9102.
    /// </summary>
    public int GetNextAvailablePortNumber(int basePort)
    {
      var ports = GetPortNumbers().ToList();
      while (ports.Contains(basePort))
        basePort++;
      return basePort;
    }

    private IEnumerable<int> GetPortNumbers()
    {
      // Only printers sitting directly in the list are counted; queues nested inside other
      // printers are not seen here.
      var directPorts = VirtualPrinters.OfType<DirectPrinterQueue>().Select(port => port.PortNumber);
      var spooledPorts = VirtualPrinters.OfType<StandardQueue>().Select(port => port.PortNumber);
      return directPorts.Concat(spooledPorts);
    }

    /// <returns>IEnumerable of error descriptions</returns>
    public IEnumerable<string> CheckForClashingPorts()
    {
      var standardQueues = VirtualPrinters.OfType<StandardQueue>().ToList();
      var directQueues = VirtualPrinters.OfType<DirectPrinterQueue>().ToList();

      // first check spooled printers
      foreach (var standardQueue in standardQueues)
      {
        // Two spooled queues on the same port always clash, whatever their addresses, and each of
        // them yields its own message.
        if (standardQueues.Except(new[] { standardQueue }).Any(q => q.PortNumber == standardQueue.PortNumber))
        {
          yield return String.Format("The printer {0} has a clashing port number ({1}).", standardQueue.Title, standardQueue.PortNumber);
        }
        else
        {
          // A direct queue on the same port clashes with a spooled queue only when it is bound to
          // an any-address or a loopback address; any other specific address is allowed.
          var overlappingDirectQueues = directQueues.Where(dq => dq.PortNumber == standardQueue.PortNumber).ToList();
          if (overlappingDirectQueues.Any(dq => IsAny(dq)))
          {
            yield return String.Format("The printer {0} has a clashing port number ({1}).", standardQueue.Title, standardQueue.PortNumber);
          }
          else if (overlappingDirectQueues.Any(dq => IsLoopback(dq)))
          {
            yield return String.Format("The printer {0} has a clashing port number ({1}).", standardQueue.Title, standardQueue.PortNumber);
          }
        }
      }

      // now check direct printers
      foreach (var directQueue in directQueues)
      {
        var overlappingQueues = directQueues.Except(new[] { directQueue }).Where(dq => dq.PortNumber == directQueue.PortNumber).ToList();
        // Two direct queues clash when they share both port and address, or when the other queue
        // listens on an any-address.
        if (overlappingQueues.Any(dq => object.Equals(directQueue.IPAddress, dq.IPAddress)))
        {
          yield return String.Format("The printer {0} has a clashing port number ({1}).", directQueue.Title, directQueue.PortNumber);
        }
        else if (overlappingQueues.Any(dq => IsAny(dq)))
        {
          yield return String.Format("The printer {0} has a clashing port number ({1}).", directQueue.Title, directQueue.PortNumber);
        }
        else if (standardQueues.Any(sq => sq.PortNumber == directQueue.PortNumber))
        {
          // Example: a spooled queue and a direct queue bound to IPAddress.Any both use port 9100.
          // The spooled queue is reported in the first loop and the direct queue is reported here.
          if (IsLoopback(directQueue) || IsAny(directQueue))
          {
            yield return String.Format("The printer {0} has a clashing port number ({1}).", directQueue.Title, directQueue.PortNumber);
          }
        }
      }
    }

    private static bool IsLoopback(DirectPrinterQueue directPrinterQueue)
    {
      return IPAddress.IsLoopback(directPrinterQueue.IPAddress);
    }

    private static bool IsAny(DirectPrinterQueue q)
    {
      // Covers both the IPv4 and IPv6 wildcard addresses; object.Equals compares IPAddress by
      // value and tolerates null.
      return object.Equals(q.IPAddress, IPAddress.Any) || object.Equals(q.IPAddress, IPAddress.IPv6Any);
    }
  }
}
