/*
 * Builds a template variable context for the job that the spooler is currently printing on one of
 * a queue's printers. GetContextFromJobInformation opens each printer in turn, lists its jobs and
 * takes the first one flagged as printing. CreateContext then copies the job's fields and device
 * settings into named variables, most of them under a long name and a two-letter alias, and
 * attaches the incoming stream. SetPrintDate is public so that other callers can fill the same
 * date variables.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Model.Logging;

namespace Model.Queues
{
    /// <summary>
    /// Reads the job that the spooler is sending through a virtual printer's port.
    /// </summary>
    public static class Jobs
    {
        /// <summary>
        /// These are DEVMODE values: dmColor 2 means colour, and dmDuplex 1 means single-sided, so
        /// any higher duplex value counts as two-sided.
        /// </summary>
        private const short DMCOLOR_COLOR = 2;
        private const short DMDUP_SIMPLEX = 1;

        /// <returns>A context holding the job's variables, or null when none of the printers is printing a job.</returns>
        public static Context GetContextFromJobInformation(IEnumerable<string> printerNames, Stream stream)
        {
            foreach (var printerName in printerNames)
            {
                var defaults = new PRINTER_DEFAULTS { DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE };
                using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
                {
                    // The printer's queued job count bounds how many jobs are enumerated.
                    var jobCount = printer.GetPrinter().cJobs;
                    var job = printer.EnumJobs(jobCount).FirstOrDefault(j => (j.JobStatus & JobStatus.JOB_STATUS_PRINTING) != 0);
                    if (job != null)
                        return CreateContext(job, stream);
                }
            }

            // Reached when no printer has a job flagged as printing, including when printerNames
            // is empty.
            Logger.LogError("Unable to find the printing job on printers " + string.Join(", ", printerNames));
            return null;
        }

        private static Context CreateContext(JobInfo4 jobInfo, Stream stream)
        {
            var job = jobInfo.Job;
            var devMode = jobInfo.DevMode;
            // Submitted is in UTC; ToDateTime gives local time, or DateTime.MinValue when the year
            // is zero.
            var date = job.Submitted.ToDateTime();
            var context = new Context();
            context.SetValue("ID", (int)job.JobId);
            context.SetValue("DocumentName", "DN", job.pDocument ?? "");
            context.SetValue("UserName", "UN", job.pUserName ?? "");
            context.SetValue("MachineName", "MN", (job.pMachineName ?? "").TrimStart('\\'));
            context.SetValue("PrinterName", "PN", job.pPrinterName ?? "");
            context.SetValue("DriverName", "DR", job.pDriverName ?? "");
            context.SetValue("DataType", "DT", job.pDatatype ?? "");
            context.SetValue("NotifyName", "NN", job.pNotifyName ?? "");
            context.SetValue("Priority", "PR", (int)job.Priority);
            context.SetValue("TotalPages", "TP", (int)job.TotalPages);
            context.SetValue("Size", "SI", (long)job.Size);
            // Without a DEVMODE, copies and orientation default to 1 and the paper values to 0.
            // Color compares a null short with 2, which gives false.
            context.SetValue("Copies", (int)(devMode?.dmCopies ?? 1));
            context.SetValue("Orientation", "OR", (int)(devMode?.dmOrientation ?? 1));
            context.SetValue("PaperSize", "PS", (int)(devMode?.dmPaperSize ?? 0));
            context.SetValue("PaperWidth", "PW", (int)(devMode?.dmPaperWidth ?? 0));
            context.SetValue("PaperLength", "PL", (int)(devMode?.dmPaperLength ?? 0));
            context.SetValue("PaperSource", (int)(devMode?.dmDefaultSource ?? 0));
            context.SetValue("Color", devMode?.dmColor == DMCOLOR_COLOR);
            // For example, a dmDuplex of 2 or 3 gives true, and 1 gives false.
            context.SetValue("Duplex", devMode.HasValue && devMode.Value.dmDuplex > DMDUP_SIMPLEX);
            SetPrintDate(context, date);
            context.SetValue("_stream", stream);
            return context;
        }

        /// <summary>Sets PrintDate and its parts, as a job's context holds them.</summary>
        public static void SetPrintDate(Context context, System.DateTime date)
        {
            context.SetValue("PrintDate", date);
            context.SetValue("YE", date.Year);
            // MO through SE are two-digit zero-padded strings, while YE stays an int. For example,
            // 5 March at 09:04:07 gives MO "03", DA "05", HO "09", MI "04" and SE "07".
            context.SetValue("MO", date.ToString("MM"));
            context.SetValue("DA", date.ToString("dd"));
            context.SetValue("HO", date.ToString("HH"));
            context.SetValue("MI", date.ToString("mm"));
            context.SetValue("SE", date.ToString("ss"));
            // Subtracting two DayOfWeek values yields an int, so WD runs from 0 for Sunday to 6
            // for Saturday.
            context.SetValue("WD", date.DayOfWeek - System.DayOfWeek.Sunday);
        }
    }
}
