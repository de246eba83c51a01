/*
 * Starts an external program for a job step, optionally feeding it the job's print stream on
 * standard input. Its standard output can go to the log, to a context variable, or back into the
 * print stream, and its standard error can be logged. Run builds the start settings from the
 * piping properties and attaches line handlers before reading begins. It then waits with the
 * configured timeout, records the exit code in the context and applies the captured output.
 * Validate repeats Run's path checks so problems show up before execution.
 */
using Model.Attributes;
using Model.Logging;
using Model.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Model.Actions
{
    [DisplayName("Run Program")]
    [Description("Run an external program or batch file.")]
    [TabGroup(TabGroup.Execute)]
    public class RunProgram : PersistentObject, IAction
    {
        [Category("Description")]
        [DefaultValue("Run Program")]
        [XmlAttribute] public string Title { get; set; } = "Run Program";

        [Browsable(false)]
        [XmlIgnore]
        public System.Drawing.Image Icon32 { get { return Resources.runprogram32; } }

        [Browsable(false)]
        [XmlIgnore]
        public System.Drawing.Image Icon64 { get { return Resources.runprogram64; } }

        [Category("Settings")]
        [Description("Path to program to run.")]
        [DefaultValue("")]
        [Editor("Manager.TypeEditors.FileTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [PathDescription("The path to the program to run.")]
        [PathFilter("Programs (*.exe;*.cmd;*.bat)|*.exe;*.cmd;*.bat|All files (*.*)|*.*")]
        [XmlAttribute] public string Program { get; set; }

        [Category("Settings")]
        [Description("Parameters to pass on the command line.")]
        [DefaultValue("")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        [XmlAttribute] public string Parameters { get; set; }

        [Category("Settings")]
        [Description("Run the program minimised.")]
        [DefaultValue(false)]
        [XmlAttribute] public bool Minimised { get; set; }

        /// <summary>
        /// Seconds: Run multiplies by 1000, so 300 waits 300000 ms, and 0 or any negative value
        /// waits without limit.
        /// </summary>
        [Category("Settings")]
        [Description("Time to wait for the program to exit in seconds. Enter 0 for no timeout.")]
        [DefaultValue(300)]
        [XmlAttribute] public int Timeout { get; set; } = 300;

        [Category("Settings")]
        [DisplayName("Check exit code")]
        [Description("If the exit code does not equal zero then an exception is raised.")]
        [DefaultValue(false)]
        [XmlAttribute] public bool CheckExitCode { get; set; }

        /// <summary>
        /// Reading always yields false, which equals the default, so the serializer never writes
        /// it. Setting it from a loaded document maps true to Log and false to Null on
        /// PipeStdOutTo.
        /// </summary>
        [Browsable(false)]
        [DefaultValue(false)]
        [XmlAttribute]
        public bool PipeStdOutToLog { get => false; set => PipeStdOutTo = value ? PipeStdOut.Log : PipeStdOut.Null; }

        [Category("Piping")]
        [Description("Pipe standard output to the log file or replace the print stream.")]
        [DefaultValue(PipeStdOut.Null)]
        [DisplayName("Pipe standard output to")]
        [XmlAttribute] public PipeStdOut PipeStdOutTo { get; set; }

        /// <summary>
        /// Not serialized itself; it reads and writes PipeStdErrToLog, the persisted form, with Log
        /// mapping to true and Null to false.
        /// </summary>
        [Category("Piping")]
        [Description("Pipe standard error to the log.")]
        [DefaultValue(PipeStdError.Null)]
        [DisplayName("Pipe standard error to")]
        [XmlIgnore()]
        public PipeStdError PipeStdErrorTo { get => PipeStdErrToLog ? PipeStdError.Log : PipeStdError.Null;  set => PipeStdErrToLog = value == PipeStdError.Log; }

        [XmlAttribute]
        [DefaultValue(false)]
        [Browsable(false)]
        public bool PipeStdErrToLog { get; set; }

        /// <summary>
        /// Only used when PipeStdOutTo is Variable; Run stores the captured text under this context
        /// name after the process exits.
        /// </summary>
        [Category("Piping")]
        [Description("The variable to pipe stdout to if selected.")]
        [DefaultValue("result")]
        [DisplayName("Variable name")]
        [XmlAttribute] public string VariableName { get; set; } = "result";
        
        /// <summary>
        /// When set, Run rewinds the context's _stream and copies it to the process's standard
        /// input on a background task.
        /// </summary>
        [Category("Piping")]
        [Description("Pipe the raw print file to stdin on the process.")]
        [DefaultValue(false)]
        [DisplayName("Pipe print file to stdin")]
        [XmlAttribute()]
        public bool PipePFToStdin { get; set; }

        public void Run(Context context)
        {
            // The path is tested as given, so a relative path resolves against the current working
            // directory.
            if (string.IsNullOrWhiteSpace(Program))
            {
                throw new ApplicationException("Program path must not be empty.");
            }
            if (!File.Exists(Program))
            {
                throw new ApplicationException("Program does not exist: " + Program);
            }

            // Arguments go through Template.Merge so they can hold context values; FileName is
            // used exactly as entered.
            using var process = new Process
            {
                StartInfo =
                {
                    Arguments = Template.Merge(context, Parameters),
                    FileName = Program,
                    ErrorDialog = false,
                    WindowStyle = Minimised ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal,
                    RedirectStandardOutput = PipeStdOutTo != PipeStdOut.Null,
                    RedirectStandardError = PipeStdErrToLog,
                    RedirectStandardInput = PipePFToStdin
                }
            };
            // The framework refuses to redirect streams of a process started through the shell, so
            // shell execution is used only when none of the three streams is redirected.
            process.StartInfo.UseShellExecute = !process.StartInfo.RedirectStandardOutput && !process.StartInfo.RedirectStandardError && !process.StartInfo.RedirectStandardInput;
            using (var stream = new HybridStream())
            {
                var sb = new StringBuilder();
                // Log and Variable register the same handler, which decides per line from
                // PipeStdOutTo; the builder only receives text in Variable mode.
                switch (PipeStdOutTo)
                {
                    case PipeStdOut.Log:
                        process.OutputDataReceived += (o, args) => OnStdOutDataReceived(o, args, context, sb);
                        break;
                    case PipeStdOut.Variable:
                        process.OutputDataReceived += (o, args) => OnStdOutDataReceived(o, args, context, sb);
                        break;
                }

                if (PipeStdErrToLog)
                {
                    process.ErrorDataReceived += (o, args) => OnStdErrorDataReceived(o, args, context);
                }

                // The exception message contains the unmerged Parameters text, not the merged
                // arguments.
                if (!process.Start())
                {
                    throw new ApplicationException("Unable to start Program " + Program + " with parameters " + Parameters);
                }

                // Asynchronous line reading starts only for the modes that have handlers. In
                // PrintFile mode standard output is read synchronously below, and the two reading
                // styles cannot be mixed on one stream.
                if (PipeStdOutTo == PipeStdOut.Log || PipeStdOutTo == PipeStdOut.Variable) process.BeginOutputReadLine();
                if (PipeStdErrToLog) process.BeginErrorReadLine();

                // _stream holds the job's print data and is required on every run, whether or not
                // piping uses it.
                var originalStream = context.GetValue("_stream") as Stream;
                if (originalStream == null)
                {
                    throw new ApplicationException("No _stream object in Reprint.Run");
                }

                Task copyToStdin = null;
                if (PipePFToStdin)
                {
                    // Rewound so the whole print job is sent however far earlier actions read the
                    // stream.
                    originalStream.Seek(0, SeekOrigin.Begin);
                    // fed while standard output is read: a program that writes before it has read all its input would block both
                    copyToStdin = Task.Run(() =>
                    {
                        originalStream.CopyTo(process.StandardInput.BaseStream);
                        // Closing the base stream signals end of input; without it a program that
                        // reads stdin to the end would never finish.
                        process.StandardInput.BaseStream.Close();
                    });
                }


                if (PipeStdOutTo == PipeStdOut.PrintFile)
                {
                    // This returns only when the program closes its standard output. The data is
                    // buffered in the HybridStream so _stream stays unchanged until the program is
                    // done.
                    process.StandardOutput.BaseStream.CopyTo(stream);
                }
                // Waits for the stdin copy to finish and rethrows any exception the copy task
                // raised.
                copyToStdin?.GetAwaiter().GetResult();

                // With redirected output, the parameterless WaitForExit also waits for the
                // asynchronous readers to reach end of stream, so every line has been handled
                // before the builder is read. On timeout the method logs and carries on.
                if (!process.WaitForExit(Timeout > 0 ? Timeout * 1000 : -1))
                {
                    Logger.LogError("RunProgram has timed out waiting for process to exit", context);
                }
                else process.WaitForExit();

                // A process that has not exited is recorded with exit code 0.
                context.SetValue("ExitCode", process.HasExited ? process.ExitCode : 0);

                switch (PipeStdOutTo)
                {
                    case PipeStdOut.PrintFile:
                        // The print stream is truncated and refilled with the captured output, so
                        // later actions see the program's output as the job; 10 KB in and 2 KB out
                        // leaves a 2 KB stream.
                        originalStream.SetLength(0);
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.CopyTo(originalStream);
                        break;
                    case PipeStdOut.Variable:
                        // AppendLine adds a break after every line, including the empty one from
                        // the end-of-stream callback, so trailing breaks are trimmed: lines a and
                        // b store a, one break, then b.
                        context.SetValue(VariableName, sb.ToString().TrimEnd('\r', '\n'));
                        break;
                }

                // Checked after outputs are applied, so ExitCode and any piped output are already
                // stored when this throws; a timed-out process never triggers it.
                if (CheckExitCode && process.HasExited && process.ExitCode != 0)
                {
                    throw new ApplicationException(string.Format("Run Program: Process has exited with a non zero exit value: {0}", process.ExitCode));
                }
            }
        }

        /// <summary>
        /// Raised on a thread-pool thread once per line of standard error.
        /// </summary>
        private void OnStdErrorDataReceived(object sender, DataReceivedEventArgs e, Context context)
        {
            Logger.LogError(e.Data, context);
        }

        /// <summary>
        /// Raised on a thread-pool thread once per line, without its line break; at end of stream
        /// Data is null.
        /// </summary>
        private void OnStdOutDataReceived(object sender, DataReceivedEventArgs e, Context context, StringBuilder stringBuilder)
        {
            if (PipeStdOutTo == PipeStdOut.Log)
            {
                Logger.LogInfo(e.Data, context);
            }
            else if (PipeStdOutTo == PipeStdOut.Variable)
            {
                stringBuilder.AppendLine(e.Data);
            }
        }

        /// <summary>
        /// Reports at most one message; unlike Run, a whitespace-only path is not rejected as empty
        /// and falls through to the existence check.
        /// </summary>
        public IEnumerable<string> Validate(ITreeObject root)
        {
            if (string.IsNullOrEmpty(Program))
            {
                yield return "Program property cannot be empty.";
            }
            else if (!File.Exists(Program))
            {
                yield return "Program " + Program + " does not exist, this property must point to an executable file.";
            }
        }
    }
}
