using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Model.Logging;
using Model.Properties;

namespace Model.Actions
{
    /// <summary>
    /// Prints the spooled PostScript file to a Windows printer through Ghostscript's mswinpr2
    /// device, instead of converting it to PDF.
    /// </summary>
    [DisplayName("Ghostscript Reprint")]
    [Description("Print a PostScript job to a Windows printer using Ghostscript.")]
    [TabGroup(TabGroup.Ghostscript)]
    public class GhostScriptReprint : PersistentObject, IAction, IObjectWithIcon
    {
        private string _printerName;

        [XmlAttribute]
        [Category("Description")]
        public string Title { get; set; } = "Ghostscript Reprint";

        [XmlAttribute]
        [Category("Settings")]
        [DisplayName("Printer Name")]
        [TypeConverter(typeof(PrinterTypeConverter))]
        public string PrinterName
        {
            get => _printerName;
            set
            {
                _printerName = value;
                // Every assignment replaces Title, so a manually edited title is lost.
                Title = "Ghostscript Reprint to " + value;
            }
        }

        [XmlAttribute]
        [DisplayName("Additional Options")]
        [Description("Additional command line options to pass to Ghostscript.")]
        [Category("Settings")]
        public string AdditionalOptions { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon32 => Resources.ghostscript;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Resources.ghostscriptreprint64;

        public void Run(Context scope)
        {
            string ghostscriptPath = scope.GetValue("_GhostscriptPath");
            if (string.IsNullOrWhiteSpace(ghostscriptPath) || !File.Exists(ghostscriptPath))
                throw new ApplicationException("Ghostscript executable not found at the path configured in options.");

            // A stream that does not look like PostScript only produces a warning. Ghostscript is
            // still run.
            if (!GhostScript.IsPostScriptStream(scope))
                Logger.LogWarning("Print stream many not be PostScript, the Ghostscript Reprint action requires a PostScript printer driver.");

            var printFilePath = scope.GetValue("PrintFilePath") as string ?? throw new ApplicationException("No PrintFilePath variable in Ghostscript Reprint.");
            var printer = Template.Merge(scope, PrinterName);
            // %printer% tells mswinpr2 to print to the named Windows printer. AdditionalOptions is
            // inserted verbatim before the device switch.
            var arguments = $"-q -dSAFER -dNOPAUSE -dBATCH {AdditionalOptions} -sDEVICE=mswinpr2 -sOutputFile=\"%printer%{printer}\" -f \"{printFilePath}\"";
            bool diagnostics = scope.GetValue("_GhostscriptDiagnostics");
            if (diagnostics)
                Logger.LogInfo("Ghostscript arguments: " + arguments, scope);

            var startInfo = new ProcessStartInfo(ghostscriptPath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var process = Process.Start(startInfo))
            {
                // Both pipes are read asynchronously before waiting, so a full output buffer
                // cannot stall Ghostscript before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                int timeoutSeconds = scope.GetValue("_GhostscriptTimeoutSeconds");
                // A value of zero or less waits forever (-1). For example, 30 seconds becomes
                // 30000 ms.
                if (!process.WaitForExit(timeoutSeconds <= 0 ? -1 : timeoutSeconds * 1000))
                {
                    // On timeout the process is killed and its output is not logged.
                    process.Kill();
                    throw new ApplicationException($"Ghostscript Reprint timed out after {timeoutSeconds} seconds.");
                }
                if (diagnostics)
                    Logger.LogInfo("[Ghostscript] " + output.Result + error.Result, scope);
                if (process.ExitCode != 0)
                    throw new ApplicationException("Ghostscript Reprint failed: " + output.Result + error.Result);
            }
            Logger.LogInfo("Printed with Ghostscript to " + printer, scope);
        }
    }
}
