using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using Model.Logging;

namespace Model.Actions
{
    /// <summary>
    /// Send the print stream over the network using TCP/IP. Supports LPR
    /// and AppDirect protocols.
    /// </summary>
    [DisplayName("Direct Reprint")]
    [Description("Reprint the document directly over TCP/IP.")]
    [TabGroup(TabGroup.Advanced)]
    public class DirectReprint : PersistentObject, IAction, ITreeObject, IObjectWithIcon, IValidate, IRetryableAction
    {
        /// <summary>
        /// Print mode selection enum.
        /// </summary>
        public enum PrintMode
        {
            /// <summary>
            /// Use the AppDirect protocol. Not supported on all printers.
            /// </summary>
            AppDirect,

            /// <summary>
            /// Use LPR protocol to print. Supported by almost all printers.
            /// </summary>
            LPR
        }

        /// <summary>
        /// Job number for output files. Thread safe.
        /// </summary>
        /// <returns>The next job number.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static int GetNextJobNumber()
        {
            // Keeps job numbers in 1..999 so the "D3" format always gives exactly three digits.
            // The counter starts at 1, so the first call returns 3, and when the counter reaches
            // 998 it wraps to 0 and the call returns 1. Synchronized makes the read, increment and
            // return atomic across threads.
            _jobNumber = (_jobNumber + 1) % 999;

            return _jobNumber + 1;
        }

        /// <summary>
        /// Job number for LPR protocol.
        /// </summary>
        private static int _jobNumber = 1;

        /// <summary>
        /// Backing store for PrinterName
        /// </summary>
        [XmlIgnore]
        private string _printerName;

        /// <summary>
        /// Backing store for Mode
        /// </summary>
        [XmlIgnore]
        private PrintMode _mode;

        /// <summary>
        /// LPD printer name
        /// </summary>
        [XmlAttribute]
        [DisplayName("LPR Printer Name")]
        [Description("For most printers this is ignored however for some print servers it could refer to a specific device connected to the print server. Not required for AppDirect protocol.")]
        [Category("Settings")]
        [Editor("Manager.TypeEditors.TemplateTypeEditor, Manager",
            typeof(System.Drawing.Design.UITypeEditor))]
        public string PrinterName
        {
            get
            {
                return this._printerName;
            }

            set
            {
                this._printerName = value;
                // Every assignment replaces Title, so a manually edited title is lost when
                // PrinterName changes. This includes assignment during deserialization.
                this.Title = "Direct Reprint to " + this.PrinterName;
            }
        }

        /// <summary>
        /// Printing protocol to use.
        /// </summary>
        [Category("Settings")]
        [XmlAttribute]
        [DisplayName("Print Protocol")]
        [Description("The printer protocol to use.")]
        [DefaultValue(PrintMode.AppDirect)]
        public PrintMode Mode
        {
            get
            {
                return this._mode;
            }

            set
            {
                // Because this setter also writes Port, the final port depends on whether Mode or
                // Port is assigned last.
                this._mode = value;

                // If we change protocols we should change the port to its default

                if (this._mode == PrintMode.LPR)
                {
                    // Choosing LPR always forces port 515 and discards any custom port.
                    this.Port = 515;
                }
                else if (this.Port == 515)
                {
                    // Switching away from LPR resets the port only if it is still the LPR port, so
                    // a custom AppDirect port is kept.
                    this.Port = 9100;
                }
            }
        }

        /// <summary>
        /// Gets or sets TCP/IP host name or IP address for reprinting.
        /// </summary>
        [Category("Settings")]
        [XmlAttribute]
        [Description("The host name or IP address of the printer.")]
        public string Host { get; set; }

        /// <summary>
        /// Gets the icon for direct reprint action. Needs to be called Icon32 for base
        /// class to pick it up correctly.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32 => Properties.Resources.directreprint32;

        /// <summary>
        /// Gets the icon for direct reprint used for large icon view. Needs to be 
        /// called Icon64 for base class to pick it up.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Properties.Resources.directreprint64;

        /// <summary>
        /// Retry options.
        /// </summary>
        [Category("Settings")]
        [DisplayName("Retry")]
        [Description("Retry action on failure.")]
        public Retry Retry { get; set; }

        /// <summary>
        /// Serialize if retry differs from default..
        /// </summary>
        /// <returns>True is differs from factory state.</returns>
        public bool ShouldSerializeRetry()
        {
            // Retry is written only when it differs from a freshly constructed Retry, according to
            // Retry's equality.
            return !object.Equals(this.Retry, new Retry());
        }

        /// <summary>
        /// Title for the direct reprint component within the designer if the title is
        /// not manually edited.
        /// </summary>
        [Category("Description")]
        [XmlAttribute]
        public string Title { get; set; } = "Direct Reprint";

        /// <summary>
        /// Gets or sets TCP/IP port number for reprint connection. Default is 9100
        /// as per the PJL standard. This is the default used by most printers over 
        /// TCP/IP.
        /// </summary>
        [Category("Settings")]
        [XmlAttribute]
        [Description("The TCP port used by the printer.")]
        [DefaultValue(9100)]
        public int Port { get; set; } = 9100;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DirectReprint()
        {
            // Retry is created here so that it is never null after construction.
            this.Retry = new Retry();
        }

        /// <summary>
        /// Common entry point for all actions.
        /// </summary>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.
        /// </param>
        public void Run(Context context)
        {
            Stream incomingStream = context.GetValue("_stream") as Stream;

            if (incomingStream == null)
            {
                throw new ApplicationException("No _stream object in DirectReprint.Run");
            }

            // Rewinds the stream because earlier actions may have read it. The stream must be
            // seekable. PrintLPR also depends on position 0, because it announces the full stream
            // length.
            incomingStream.Seek(0, SeekOrigin.Begin);

            if (this.Mode == PrintMode.LPR)
            {
                this.PrintLPR(context, incomingStream);
            }
            else
            {
                this.PrintAppDirect(context, incomingStream);
            }
        }

        /// <summary>
        /// Print stream using LPR
        /// </summary>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.</param>
        /// <param name="stream">Document to print.</param>
        public void PrintLPR(Context context, Stream stream)
        {
            // Each LPD command below is a command byte plus ASCII text, and the server answers
            // with one byte. Only 0 means accepted. A closed connection makes ReadByte return -1,
            // which is also treated as a refusal.
            using (TcpClient client = new TcpClient(this.Host, this.Port))
            using (NetworkStream networkStream = client.GetStream())
            {
                // Start LPR session
                var queueNameBytes = Encoding.ASCII.GetBytes(this.PrinterName ?? "pr1");
                networkStream.WriteByte(0x02); // Receive job command
                networkStream.Write(queueNameBytes, 0, queueNameBytes.Length); // Queue
                networkStream.WriteByte(0x0a); // LF
                networkStream.Flush();

                int response = networkStream.ReadByte();
                if (response != 0x00)
                {
                    throw new ApplicationException("LPD server refused print job.");
                }

                // The same three-digit number and Host form the control file name (cfA) and the
                // data file name (dfA). The o and U lines must name the same data file that is
                // announced in the data header.
                string nr = GetNextJobNumber().ToString("D3");
                string documentName = context.GetValue("DocumentName") as string ?? "Print Distributor Reprint";

                // Send Control Header
                string fileContents = "H" + Host + "\n";
                // A missing UserName concatenates as an empty string, giving a bare "P" line.
                fileContents += "P" + context.GetValue("UserName") + "\n";
                fileContents += "odfA" + nr + Host + "\n";
                fileContents += "UdfA" + nr + Host + "\n";
                fileContents += "N" + documentName + "\n";
                byte[] nHeader = Encoding.ASCII.GetBytes(fileContents);
                // The announced count is the byte length of the control file. ASCII encoding makes
                // this one byte per character. For example, a 40-byte control file gives "40
                // cfA003" followed by the host and a newline.
                byte[] nHeaderLength = Encoding.ASCII.GetBytes(nHeader.Length.ToString() + " cfA" + nr + Host + "\n");

                networkStream.WriteByte(0x02); // Start of control header
                networkStream.Write(nHeaderLength, 0, nHeaderLength.Length);
                networkStream.Flush();
                response = networkStream.ReadByte();
                if (response != 0x00)
                {
                    throw new ApplicationException("LPD server refused print control header.");
                }

                networkStream.Write(nHeader, 0, nHeader.Length); // Control header
                // The control file must be terminated by a zero byte before the server
                // acknowledges it.
                networkStream.WriteByte(0x00);
                networkStream.Flush();
                response = networkStream.ReadByte();
                if (response != 0x00)
                {
                    throw new ApplicationException("LPD server refused print control file.");
                }

                // Send contents of file
                string printDataHeader = stream.Length.ToString() + " dfA" + nr + Host + "\n";
                byte[] docHeader = Encoding.ASCII.GetBytes(printDataHeader);
                networkStream.WriteByte(0x03); // Start of data header
                networkStream.Write(docHeader, 0, docHeader.Length);
                networkStream.Flush();
                response = networkStream.ReadByte();
                if (response != 0x00)
                {
                    throw new ApplicationException("LPD server refused print control file.");
                }

                // Send the data stream itself

                stream.CopyTo(networkStream);

                // The data file ends with a zero byte. No acknowledgement is read before the
                // connection is disposed.
                networkStream.WriteByte(0x00); // End of PrintData
                networkStream.Flush();
            }
        }

        /// <summary>
        /// Print stream using AppDirect
        /// </summary>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.</param>
        /// <param name="stream">Document to print.</param>
        public void PrintAppDirect(Context context, Stream stream)
        {
            using (TcpClient client = new TcpClient(this.Host, this.Port))
            using (NetworkStream networkStream = client.GetStream())
            {
                // AppDirect sends the raw bytes with no framing. Closing the connection ends the
                // job.
                stream.CopyTo(networkStream);
            }
        }

        /// <summary>
        /// Validate the contents of the object.
        /// </summary>
        /// <param name="root">Tree root used to search for objects by GUID.</param>
        /// <returns>Enumerator of error messages.</returns>
        public IEnumerable<string> Validate(ITreeObject root)
        {
            // Rules that apply in both modes come first; the LPR-only rule follows.
            if (string.IsNullOrEmpty(this.Host))
            {
                yield return "The Host property in the Direct Reprint action must be a valid IP address or host name.";
            }

            if (this.Mode == PrintMode.LPR && string.IsNullOrEmpty(this.PrinterName))
            {
                yield return "The printer name must be specified in the Direct Reprint action when using the LPR protocol.";
            }
        }
    }
}
