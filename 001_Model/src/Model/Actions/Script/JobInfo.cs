/*
 * Gives a print job's values a typed, COM-visible face and supplies a minimal PowerShell host.
 * JobInfo keeps no state of its own: each property reads and writes a named entry in the Context
 * given to its constructor, so every JobInfo built on the same Context sees the same values.
 * JobInfo also routes messages to the Logger and resends a file through an IPrinter. Host is a
 * PSHost whose lifecycle calls do nothing and whose UI is one LoggingHostUI kept for the host's
 * lifetime.
 */
namespace Model.Actions.Script
{
    using Logging;
    using RawPrint;
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Management.Automation;
    using System.Management.Automation.Host;
    using System.Threading;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    public class JobInfo
    {
        /// <summary>
        /// Starts as a new Printer, and RePrint uses whatever instance is here when it runs, so it
        /// can be replaced through the setter before RePrint is called.
        /// </summary>
        public IPrinter RawPrinter { get; set; } = new Printer();

        /// <summary>
        /// The context is stored as given and not checked, so a null context makes every property
        /// access fail.
        /// </summary>
        public JobInfo(Context context)
        {
            Context = context;
        }

        public Context Context { get; set; }

        /// <summary>
        /// Properties of this int pattern cast the stored value to int with no default, so reading
        /// one before its entry is set throws instead of returning 0.
        /// </summary>
        public int SerialNumber
        {
            get
            {
                return (int)Context.GetValue("SerialNumber");
            }
            set
            {
                // The three-argument SetValue passes a short two-letter code along with the name;
                // only some properties pass one, as the setters below show.
                Context.SetValue("SerialNumber", "SN", value);
            }
        }

        public int Size
        {
            get
            {
                return (int)Context.GetValue("Size");
            }
            set
            {
                Context.SetValue("Size", "SI", value);
            }
        }

        public int Priority
        {
            get
            {
                return (int)Context.GetValue("Priority");
            }
            set
            {
                Context.SetValue("Priority", "PR", value);
            }
        }

        public int TotalPages
        {
            get
            {
                return (int)Context.GetValue("TotalPages");
            }
            set
            {
                Context.SetValue("TotalPages", "TP", value);
            }
        }

        public int ID
        {
            get
            {
                return (int)Context.GetValue("ID");
            }
            set
            {
                // Unlike most int setters here, this one uses the two-argument SetValue with no
                // short code, as do ExceptionCode, Copies, PaperSource and ExitCode.
                Context.SetValue("ID", value);
            }
        }

        public int Orientation
        {
            get
            {
                return (int)Context.GetValue("Orientation");
            }
            set
            {
                Context.SetValue("Orientation", "OR", value);
            }
        }

        public int PaperWidth
        {
            get
            {
                return (int)Context.GetValue("PaperWidth");
            }
            set
            {
                Context.SetValue("PaperWidth", "PW", value);
            }
        }

        public int PaperLength
        {
            get
            {
                return (int)Context.GetValue("PaperLength");
            }
            set
            {
                Context.SetValue("PaperLength", "PL", value);
            }
        }

        public int PaperSize
        {
            get
            {
                return (int)Context.GetValue("PaperSize");
            }
            set
            {
                Context.SetValue("PaperSize", "PS", value);
            }
        }

        public int ExceptionCode
        {
            get
            {
                // Reading this before it is set returns 0 instead of throwing, because a missing
                // value is replaced by 0 before the cast.
                return (int)(Context.GetValue("ExceptionCode") ?? 0);
            }
            set
            {
                Context.SetValue("ExceptionCode", value);
            }
        }

        public int Copies
        {
            get
            {
                return (int)Context.GetValue("Copies");
            }
            set
            {
                Context.SetValue("Copies", value);
            }
        }

        public int PaperSource
        {
            get
            {
                return (int)Context.GetValue("PaperSource");
            }
            set
            {
                Context.SetValue("PaperSource", value);
            }
        }

        public int ExitCode
        {
            get
            {
                return (int)Context.GetValue("ExitCode");
            }
            set
            {
                Context.SetValue("ExitCode", value);
            }
        }

        /// <summary>
        /// String properties return the stored value as it is, so an unset entry comes back as
        /// whatever GetValue gives for a missing name rather than an empty string.
        /// </summary>
        public string DriverName
        {
            get
            {
                return Context.GetValue("DriverName");
            }
            set
            {
                Context.SetValue("DriverName", "DR", value);
            }
        }

        public string DataType
        {
            get
            {
                return Context.GetValue("DataType");
            }
            set
            {
                Context.SetValue("DataType", "DT", value);
            }
        }

        public string NotifyName
        {
            get
            {
                return Context.GetValue("NotifyName");
            }
            set
            {
                Context.SetValue("NotifyName", "NN", value);
            }
        }

        public string DocumentName
        {
            get
            {
                return Context.GetValue("DocumentName");
            }
            set
            {
                Context.SetValue("DocumentName", "DN", value);
            }
        }

        public string UserName
        {
            get
            {
                return Context.GetValue("UserName");
            }
            set
            {
                Context.SetValue("UserName", "UN", value);
            }
        }

        public string MachineName
        {
            get
            {
                return Context.GetValue("MachineName");
            }
            set
            {
                Context.SetValue("MachineName", "MN", value);
            }
        }

        public string PrinterName
        {
            get
            {
                return Context.GetValue("PrinterName");
            }
            set
            {
                Context.SetValue("PrinterName", "PN", value);
            }
        }

        public string PrintFilePath
        {
            get
            {
                return Context.GetValue("PrintFilePath");
            }
            set
            {
                Context.SetValue("PrintFilePath", "PF", value);
            }
        }

        /// <summary>
        /// PortName is the only string property whose setter passes no short code.
        /// </summary>
        public string PortName
        {
            get
            {
                return Context.GetValue("PortName");
            }
            set
            {
                Context.SetValue("PortName", value);
            }
        }

        public string LastPrinter
        {
            get
            {
                return Context.GetValue("LastPrinter");
            }
            set
            {
                Context.SetValue("LastPrinter", "LP", value);
            }
        }

        public string ExceptionDescription
        {
            get
            {
                // A missing description reads as "" rather than null, so callers can use it as a
                // string without a null check.
                return Context.GetValue("ExceptionDescription") ?? "";
            }
            set
            {
                Context.SetValue("ExceptionDescription", value);
            }
        }

        /// <summary>
        /// The stored value is returned with no default, so reading this before a PrintDate is set
        /// does not fall back to any preset date.
        /// </summary>
        public DateTime PrintDate
        {
            get
            {
                return Context.GetValue("PrintDate");
            }
            set
            {
                Context.SetValue("PrintDate", value);
            }
        }

        public bool SkipNextAction
        {
            get
            {
                // SkipNextAction, AbortJob and Exception read as false until they are set, because
                // a missing value is replaced by false.
                return Context.GetValue("SkipNextAction") ?? false;
            }
            set
            {
                Context.SetValue("SkipNextAction", value);
            }
        }

        public bool AbortJob
        {
            get
            {
                return Context.GetValue("AbortJob") ?? false;
            }
            set
            {
                Context.SetValue("AbortJob", value);
            }
        }

        public bool Exception
        {
            get
            {
                return Context.GetValue("Exception") ?? false;
            }
            set
            {
                Context.SetValue("Exception", value);
            }
        }

        public bool Color
        {
            get
            {
                // Color and Duplex have no default, unlike the three flags above, so they should
                // be set before they are read.
                return Context.GetValue("Color");
            }
            set
            {
                Context.SetValue("Color", value);
            }
        }

        public bool Duplex
        {
            get
            {
                return Context.GetValue("Duplex");
            }
            set
            {
                Context.SetValue("Duplex", value);
            }
        }

        /// <summary>
        /// Messages are never logged at info level: error true goes to LogError, and anything else,
        /// including the default call with one argument, goes to LogWarning.
        /// </summary>
        public void LogMessage(string message, bool error = false)
        {
            if(error)
            {
                Logger.LogError(message);
            }
            else
            {
                Logger.LogWarning(message);
            }
        }

        /// <summary>
        /// Arguments are passed to PrintRawFile in a different order from this method's own
        /// parameters: printer name first, then file name, then document name.
        /// </summary>
        public void RePrint(string fileName, string printerName, string documentName)
        {
            try
            {
                RawPrinter.PrintRawFile(printerName, fileName, documentName, false);
            }
            catch (Win32Exception w32e) when (w32e.NativeErrorCode == 534)
            {
                Logger.LogError("Windows error 534 sending raw print file greater than 4GB.");
                Logger.LogInfo("See https://www.vendor.example/faq/error_534_printing_large_files.html for more detail.");

                throw w32e;
            }
        }

    }

    /// <summary>
    /// Any script run under this host cannot stop it or open nested prompts, because those
    /// overrides below do nothing.
    /// </summary>
    class Host : PSHost
    {
        /// <summary>
        /// The exit code is ignored, so a script's exit request leaves the host running.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
        }

        public override void EnterNestedPrompt()
        {
        }

        public override void ExitNestedPrompt()
        {
        }

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }

        public override string Name
        {
            get { return "Print Distributor PowerShell Host"; }
        }

        public override Version Version
        {
            // Reports the version of the assembly that contains Host, not a version of PowerShell.
            get { return GetType().Assembly.GetName().Version; }
        }

        /// <summary>
        /// Set once when the host is created, so a given host reports the same id on every read.
        /// </summary>
        public override Guid InstanceId { get; } = Guid.NewGuid();

        /// <summary>
        /// A single UI instance is created with the host and returned by every read of UI, so all
        /// output from a run goes through the same LoggingHostUI.
        /// </summary>
        private readonly LoggingHostUI _loggingHostUI = new LoggingHostUI();

        public override PSHostUserInterface UI
        {
            get { return _loggingHostUI; }
        }

        public override CultureInfo CurrentCulture
        {
            // Read from whichever thread asks at that moment, so the culture follows the calling
            // thread rather than the thread that created the host.
            get { return Thread.CurrentThread.CurrentCulture; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
        }
    }

}
