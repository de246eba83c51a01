/*
 * Sends the stream held in the context, unchanged, as a raw job to a named Windows printer, and
 * reports that printer's health and queue so it can be pooled. Run merges the PrinterName template
 * with the context, rewinds the stream and spools it. Once the spooler announces the job, Run
 * rewrites the job's user name. GetStatus and HasJobs open the printer by the unmerged
 * _printerName and read its status bits and job list. Runner reads the Retry settings and repeats
 * Run on failure.
 */
using Model.Actions.Support;
using Model.Logging;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using RawPrint;
using System.Linq;
using Printer = RawPrint.Printer;

namespace Model.Actions
{
    [DisplayName("Reprint")]
    [Description("Reprint the document unchanged to a Windows printer.")]
    [TabGroup(TabGroup.Standard)]

    public class Reprint : PersistentObject, IAction, ITreeObject, IObjectWithIcon, IStatus, ICountableJobs, IRetryableAction
    {
        [XmlIgnore]
        private string _printerName;

        [XmlAttribute]
        [DisplayName("Printer Name")]
        [TypeConverter(typeof(PrinterTypeConverter))]
        [Category("Settings")]
        public string PrinterName
        {
            get
            {
                return _printerName;
            }
            set
            {
                _printerName = value;
                // Title is not serialized, so it is rebuilt here whenever PrinterName is set,
                // including when the attribute is read back from XML.
                Title = "Reprint to " + PrinterName;
            }
        }

        [Category("Settings")]
        [XmlAttribute]
        [DisplayName("Spool Paused Job")]
        [Description("Spool a paused print job to be held in the print queue until manualy released.")]
        [DefaultValue(false)]
        public bool SpoolPausedJob { get; set; }

        [Category("Description")]
        [XmlIgnore]
        [ReadOnly(true)]
        public string Title { get; set; }

        // Fixed icon
        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32
        {
            get
            {
                return Properties.Resources.reprint32;
            }
        }

        // Fixed icon
        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64
        {
            get
            {
                return Properties.Resources.reprint64;
            }
        }

        [Category("Settings")]
        [DisplayName("Retry")]
        [Description("Retry action on failure.")]
        public Retry Retry { get; set; }
        /// <summary>
        /// XmlSerializer calls this ShouldSerialize method. Retry is written only when
        /// object.Equals says it differs from a newly constructed Retry.
        /// </summary>
        public bool ShouldSerializeRetry()
        {
            return !object.Equals(Retry, new Retry());
        }

        public Reprint()
        {
            // Runner reads Retry.RetryOnFailure without a null check, so a default instance is set
            // here.
            Retry = new Retry();
        }

        public void Run(Context context)
        {
            // Template(PrinterName).Merge(context) yields the actual printer name for this job
            // from the context values.
            var printer = new Template(PrinterName).Merge(context);
            Logger.LogInfo("Reprinting to " + printer, context);

            var stream = context.GetValue("_stream") as Stream;
            // The job data must already be in the context under _stream. Without it the action
            // fails, and under Runner this counts as a failed attempt.
            if (stream == null) throw new ApplicationException("No _stream object in Reprint.Run");

            var jobName = context.GetValue("documentname") as string ?? "Print Distributor Reprint";
            var totalPages = context.GetValue("TotalPages");
            // The TotalPages value is passed as the copy count when it is an int, and any other
            // value gives 1. A zero is turned into 1 at the call below, so TotalPages 0 and a
            // missing TotalPages both send 1.
            var copies = totalPages is int ? totalPages : 1;
            // Earlier actions may have read the stream, so it is rewound to send the document from
            // its first byte.
            stream.Seek(0, SeekOrigin.Begin);
            IPrinter p = new Printer();
            p.OnJobCreated += (o, args) =>
            {
                // The user name is read when the spooler raises the event, not when Run starts.
                string user = context.GetValue("UserName");
                Printer_OnJobCreated(args, user);
            };
            try
            {
                p.PrintRawStream(printer, stream, jobName, SpoolPausedJob, copies != 0 ? copies : 1);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 534)
            {
                // Error 534 is only logged, so Run returns normally and Runner does not retry. Any
                // other exception propagates.
                Logger.LogError("Windows error 534 sending raw print file greater than 4GB.", null);
                Logger.LogInfo("See https://support.example/faq/error_534_printing_large_files.html for more detail.", null);
            }
        }

        void Printer_OnJobCreated(JobCreatedEventArgs e, string user)
        {
            // Patch the job user name to be the actual user rather than the Raw Spooler
            try
            {
                PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
                defaults.DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ALL_ACCESS;
                // Full access is requested because SetJob changes the job. Any failure here is
                // caught below, leaving the job's user name as it was while the print goes ahead.
                using (SafePrinter sp = SafePrinter.OpenPrinter(e.PrinterName, ref defaults))
                {
                    JOB_INFO_1 job = sp.GetJob<JOB_INFO_1>(e.Id);
                    job.pUserName = user;
                    sp.SetJob<JOB_INFO_1>(e.Id, job);
                }
            }
            catch (Exception)
            {
            }
        }

        public Status GetStatus(Context context)
        {
            PRINTER_DEFAULTS defaultSettings = new PRINTER_DEFAULTS();
            defaultSettings.DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE;
            using (SafePrinter printer = SafePrinter.OpenPrinter(this._printerName, ref defaultSettings))
            {
                var attributes = printer.GetPrinter().Status;
                // Paused is tested first, so a printer that is both paused and in error reports
                // paused.
                if ((attributes & 0x00000001u) != 0) // paused
                {
                    Logger.LogTrace("Printer " + _printerName + " is paused so is removed from the pool.", null);
                    return new Status() { Available = false, Message = "Printer " + _printerName + " is paused" };
                }
                const uint errorFlags = 0x00000002 |  // error
                                        0x00000004 |  // pending_deletion
                                        0x00000008 |  // paper_jam
                                        0x00000010 |  // paper_out
                                        0x00000040 |  // paper_problem
                                        0x00000080 |  // offline
                                        0x00000800 |  // output_bin_full
                                        0x00001000 |  // not_available
                                        0x00040000 |  // no_toner
                                        0x00100000 |  // user_intervention
                                        0x00200000 |  // out_of_memory
                                        0x00400000 |  // door_open
                                        0x00800000;   // server_unknown

                // Any one of the listed bits marks the printer unavailable. Bits outside this mask
                // do not affect availability.
                if ((attributes & errorFlags) != 0) // some error flag
                {
                    Logger.LogTrace("Printer " + _printerName + " has an error so is removed from the pool.", null);
                    return new Status() { Available = false, Message = "Printer " + _printerName + " has an error" };
                }
                Logger.LogTrace("Printer " + _printerName + " is available so is included in the pool.", null);

                return new Status() { Available = true, Message = "" };
            }
        }

        public bool HasJobs()
        {
            PRINTER_DEFAULTS defaultSettings = new PRINTER_DEFAULTS();
            defaultSettings.DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE;
            using (SafePrinter printer = SafePrinter.OpenPrinter(this._printerName, ref defaultSettings))
            {
                var printerInfo = printer.GetPrinter();
                var jobs = printerInfo.cJobs;
                // The loop passes powers of two up to twice cJobs to EnumJobs. With cJobs 3 it
                // calls EnumJobs(1), (2) and (4), then stops at 8. With cJobs 0 it makes no call
                // and returns false.
                for (uint flag = 1; flag <= jobs * 2; flag *= 2)
                {
                    // The first job lacking the printed status bit ends the search with true.
                    if (printer.EnumJobs(flag).Any(NotPrinted)) return true;
                }
                return false;
            }
        }

        private bool NotPrinted(JobInfo4 jobInfo)
        {
            return (jobInfo.JobStatus & JobStatus.JOB_STATUS_PRINTED) == 0;
        }

    }
}
