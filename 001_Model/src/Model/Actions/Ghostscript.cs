/*
 * Converts a captured print file to PDF by running an external Ghostscript executable with the
 * pdfwrite device. Run reads the executable path, diagnostics flag, timeout and input file path
 * from the Context and checks them first. It writes Ghostscript's output to a temporary file and
 * copies it to the templated destination only after the process exits with code zero.
 * IsPostScriptStream and IsPostScriptReader look for a PostScript header in the captured stream,
 * and a miss only logs a warning. In diagnostics mode, Ghostscript's console lines reach the log
 * through the two data-received handlers.
 */
using Model.Logging;
using Model.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace Model.Actions
{
    [DisplayName("Ghostscript ps2pdf")]
    [Description("Convert a PostScript stream to PDF using Ghostscript.")]
    [TabGroup(TabGroup.Ghostscript)]
    public class GhostScript : PersistentObject, IAction, IObjectWithIcon, IValidate
    {
        [Browsable(true)]
        [XmlAttribute]
        [Description("Change the title to help document your project.")]
        [Category("Description")]
        [DefaultValue("Convert PostScript to PDF")]
        public string Title { get; set; } = "Convert PostScript to PDF";

        [XmlAttribute]
        [Description("The destination file to write the PDF to. Use template fields for a dynamic path.")]
        [Category("File")]
        [DisplayName("Destination File")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [DefaultValue(@"C:\Archive\?? serialnumber ??.pdf")]
        public string DestinationFile { get; set; } = @"C:\Archive\?? serialnumber ??.pdf";

        [XmlAttribute]
        [Description("If true then overwrite the destination file. If false and the destination file exists an exception will be thrown.")]
        [Category("File")]
        [DisplayName("Overwrite Destination")]
        [DefaultValue(false)]
        public bool OverwriteDestinationFile { get; set; } = false;

        [XmlAttribute]
        [DisplayName("Additional Options")]
        [Description("Additional command line options to pass to Ghostscript.")]
        [Category("Settings")]
        public string AdditionalOptions { get; set; } = null;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon32 => Resources.ghostscript;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Resources.ghostscript;

        /// <summary>
        /// Every configuration and file-existence check throws before the process starts, so a
        /// failed precondition never leaves a partial destination file.
        /// </summary>
        public void Run(Context scope)
        {
            var ghostscriptPath = scope.GetValue("_GhostscriptPath");
            if (string.IsNullOrWhiteSpace(ghostscriptPath))
            {
                throw new ApplicationException("Ghostscript executable path not configured in options.");
            }

            if (!File.Exists(ghostscriptPath))
            {
                throw new ApplicationException("Ghostscript executable not found at configured path.");
            }

            if (!IsPostScriptStream(scope))
            {
                Logger.LogWarning("Print stream many not be PostScript, the GhostScript action requires a PostScript printer driver.");
            }

            // The "as string" cast means a variable of another type is treated the same as a
            // missing one.
            var printFilePath = scope.GetValue("PrintFilePath") as string;
            if (printFilePath == null)
            {
                throw new ApplicationException("No PrintFilePath variable in Ghostscript.");
            }

            bool diagnostics = scope.GetValue("_GhostscriptDiagnostics");
            var destinationPath = Template.Merge(scope, DestinationFile);
            // GetDirectoryName gives null for a root path such as "C:\", so such a destination is
            // rejected here.
            var destinationPathDirectory = Path.GetDirectoryName(destinationPath);
            if (destinationPathDirectory == null)
            {
                throw new ApplicationException("Directory does not exist in GhostScript.Run");
            }

            // Refusing an existing file here, before conversion, avoids running Ghostscript when
            // its result could not be saved.
            if (!OverwriteDestinationFile && File.Exists(destinationPath))
            {
                throw new ApplicationException("Ghostscript action cannot overwrite existing file " + destinationPath);
            }

            // Instruct ghost script to write to a temporary file
            using (var tempFile = new TemporaryFile())
            {
                // AdditionalOptions is inserted verbatim before the output and device switches; a
                // null value interpolates as an empty string.
                var arguments = $"-q -dSAFER -dNOPAUSE -dBATCH {AdditionalOptions} -sOutputFile=\"{tempFile.Path}\" -sDEVICE=pdfwrite -f \"{printFilePath}\"";
                if(diagnostics)
                {
                    Logger.LogInfo("Ghostscript arguments: " + arguments, scope);
                }

                // Redirecting stdout and stderr requires UseShellExecute to be false, so the shell
                // is used only when diagnostics are off.
                using var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ghostscriptPath,
                        Arguments = arguments,
                        UseShellExecute = !diagnostics,
                        ErrorDialog = false,
                        RedirectStandardOutput = diagnostics,
                        RedirectStandardError = diagnostics,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };

                // The handlers are attached in every case, but output events are raised only after
                // BeginOutputReadLine and BeginErrorReadLine, which run only in diagnostics mode.
                proc.OutputDataReceived += (object o, DataReceivedEventArgs args) => OnStdOutDataReceived(o, args, scope);
                proc.ErrorDataReceived += (object o, DataReceivedEventArgs args) => OnStdErrorDataReceived(o, args, scope);
                proc.Start();

                if (diagnostics)
                {
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                }

                // Respect timeout option
                int ghostscriptTimeoutSeconds = scope.GetValue("_GhostscriptTimeoutSeconds");
                // A setting of 30 gives 30000 milliseconds; zero or a negative setting gives -1,
                // which makes WaitForExit wait indefinitely.
                int ghostscriptTimeoutMilliseconds = ghostscriptTimeoutSeconds <= 0 ? -1 : ghostscriptTimeoutSeconds * 1000;
                if (!proc.WaitForExit(ghostscriptTimeoutMilliseconds))
                {
                    Logger.LogWarning("Killing Ghostscript process after timeout");
                    proc.Kill();
                    throw new ApplicationException($"Ghostscript Reprint timed out after {ghostscriptTimeoutSeconds} seconds.");
                }
                proc.WaitForExit(); // waits for the asynchronous output handlers too

                // Check process exited with normal exit code
                if (proc.ExitCode != 0)
                {
                    throw new ApplicationException("Ghostscript ps2pdf conversion failed.");
                }

                // Create target directory if not exists
                if (!Directory.Exists(destinationPathDirectory))
                {
                    // The folder is created only after a successful conversion, so failed runs
                    // leave no new directories behind.
                    Directory.CreateDirectory(destinationPathDirectory);
                }

                // Delete the destination file if already exists & we are overwiting
                if (OverwriteDestinationFile && File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                // Move file to destination
                File.Copy(tempFile.Path, destinationPath); // Some file systems are cross device using File.Move on temporary file
                Logger.LogInfo("Created PDF file://" + destinationPath, scope);
            }
        }

        /// <summary>
        /// The stream is rewound before scanning; a missing or non-Stream "_stream" value counts as
        /// not PostScript, and the position is left wherever the scan stopped.
        /// </summary>
        public static bool IsPostScriptStream(Context scope)
        {
            var stream = scope.GetValue("_stream") as Stream;
            if (stream == null)
            {
                return false;
            }

            stream.Seek(0, SeekOrigin.Begin);
            return IsPostScriptReader(stream);
        }

        /// <summary>
        /// Keeps a sliding window of the last ten bytes read, each cast to a char. For input
        /// "xx%!PS-Adobe-3.0", the window equals the header after the twelfth byte. Scanning stops
        /// once the position reaches 1 MiB or the stream ends.
        /// </summary>
        public static bool IsPostScriptReader(Stream stream)
        {
            var header = "%!PS-Adobe";
            var length = 1 * 1024 * 1024; // 1 Megabytes maximum
            var str = "";

            while (stream.Position < length)
            {
                int b = stream.ReadByte();
                str += (char)b;
                if (str.Length > header.Length)
                {
                    // Dropping the oldest character keeps the window no longer than the header, so
                    // the comparison below is an exact match.
                    str = str.Substring(1);
                }

                if (str == header)
                {
                    return true;
                }

                // The end-of-stream value -1 is appended before this check, but the window then
                // ends in a non-header character, so it cannot produce a false match.
                if (b == -1)
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Lines from Ghostscript's error stream are logged as errors. Null Data, which signals the
        /// end of the stream, and empty lines are skipped.
        /// </summary>
        private static void OnStdErrorDataReceived(object sender, DataReceivedEventArgs e, Context scope)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Logger.LogError("[Ghostscript] " + e.Data, scope);
            }
        }

        private static void OnStdOutDataReceived(object sender, DataReceivedEventArgs e, Context scope)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Logger.LogInfo("[Ghostscript] " + e.Data, scope);
            }
        }

        /// <summary>
        /// An empty sequence means the action is valid; only a blank destination produces a
        /// message.
        /// </summary>
        public IEnumerable<string> Validate(ITreeObject root)
        {
            if (string.IsNullOrWhiteSpace(DestinationFile))
            {
                yield return "You must specify a destination folder for the Ghostscript ps2pdf action.";
            }
        }
    }
}
