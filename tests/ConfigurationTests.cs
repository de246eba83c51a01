using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Model;
using Model.Actions;
using Model.Actions.Script;
using Model.Queues;
using Model.RulesEngine;
using Model.Triggers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Covers saving and loading the configuration, reading the version one settings file, port
    /// clash checks, and a job sent to a running direct printer.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// Builds a new array on every call, so the expected type list in the round-trip test comes
        /// from fresh objects and not from the tree that was saved. The Accumulate holds a
        /// TriggerList and an ActionGroup, and its five triggers are counted after loading.
        /// </summary>
        private static PersistentObject[] EveryAction() => new PersistentObject[]
        {
            new Accumulate { Children = { new TriggerList { Children = { new DocumentNameTrigger { SearchText = "x" }, new FileSizeTrigger(), new PageCountTrigger(), new TextSearchTrigger(), new TimeoutTrigger() } }, new ActionGroup() } },
            new Conditional { Children = { new LogMessage() }, Rules = { RulesCollection = { new Rule { VariableName = Rule.VariableNames.Copies, Condition = Rule.Conditions.GreaterThan, Value = "1" } } } },
            new DirectReprint { Host = "localhost", Mode = DirectReprint.PrintMode.LPR },
            new Failover { Children = { new Reprint { PrinterName = "Office" } } },
            new GhostScript(), new GhostScriptReprint { PrinterName = "Office" },
            new LoadBalancing { Algorithm = Model.Actions.Algorithms.Algorithm.TotalLoad },
            new PowerShellAction { Code = "1" }, new Script { Language = ScriptLanguage.JScript, Code = "1" },
            new RunAs { UserName = "u", Password = new PasswordString("secret") },
            new RunProgram { Program = "/bin/true" }, new SendMail { To = "a@b", Children = { new FileAttachment() } },
            new WriteFile { Destination = "x" },
        };

        [Fact]
        public void SavesAndLoadsATreeOfEveryType()
        {
            var configuration = new Configuration();
            // Set here so the round trip covers a PasswordString on Options as well as the one on
            // RunAs.
            configuration.Options.SMTPPassword = new PasswordString("smtp-secret");
            configuration.VirtualPrinters.Add(new DirectPrinterQueue { PortNumber = 9200, Children = EveryAction().ToList() });
            configuration.VirtualPrinters.Add(new StandardQueue { PortName = "com.printdistributor.port_9201", PortNumber = 9201 });
            configuration.VirtualPrinters.Add(new NamedPipeQueue { PortName = @"\\.\pipe\p" });

            var stream = new MemoryStream();
            configuration.Save(stream);
            // Rewind first, because reading from the end of the stream would find nothing.
            stream.Position = 0;
            var loaded = Configuration.Load(stream);

            // The queues must come back in the order added, each with its own concrete type.
            Assert.Equal(new[] { typeof(DirectPrinterQueue), typeof(StandardQueue), typeof(NamedPipeQueue) }, loaded.VirtualPrinters.Select(p => p.GetType()));
            var actions = ((IParent)loaded.VirtualPrinters[0]).Children;
            Assert.Equal(EveryAction().Select(a => a.GetType()), actions.Select(a => a.GetType()));
            Assert.Equal("secret", actions.OfType<RunAs>().Single().Password.Password);
            // The SMTP password is read back through the type converter registered for that
            // property.
            Assert.Equal("smtp-secret", TypeDescriptor.GetProperties(loaded.Options)["SMTPPassword"].Converter.ConvertToString(loaded.Options.SMTPPassword));
            Assert.Equal(5, ((TriggerList)((Accumulate)actions[0]).Children[0]).Children.Count);
            // DeepClone of every loaded action must keep its type.
            Assert.Equal(actions.Select(a => a.GetType()), actions.Select(a => a.DeepClone().GetType()));
        }

        [Fact]
        public void UpgradesVBScriptToPowerShell()
        {
            var configuration = new Configuration();
            configuration.VirtualPrinters.Add(new DirectPrinterQueue { Children = { new ActionGroup { Children = { new Script { Language = ScriptLanguage.VBScript, Code = "x" } } } } });
            var stream = new MemoryStream();
            configuration.Save(stream);
            stream.Position = 0;

            // The VBScript sits inside a group, so the upgrade must reach nested actions as well
            // as top-level ones.
            var group = (ActionGroup)((IParent)Configuration.Load(stream).VirtualPrinters[0]).Children[0];
            Assert.Equal("x", Assert.IsType<PowerShellAction>(group.Children[0]).Code);
        }

        [Fact]
        public void ReadsTheVersionOneSettingsFile()
        {
            // The Before list is present but only the Port list becomes a printer, which the
            // Single call checks.
            var xml = XElement.Parse(@"<Settings><Ports>
                <Before><ActionList><Label>b</Label><Actions /></ActionList></Before>
                <Port><ActionList><Label>Office</Label><Actions>
                  <WriteFileOut><Path>c:\out\?DocumentName?.prn</Path><Append>true</Append></WriteFileOut>
                  <SendMail><To>a@b</To><From>c@d</From><Subject>?DocumentName?</Subject><Server>mail</Server><Port>2525</Port><UseNameAndPassword>false</UseNameAndPassword></SendMail>
                  <Accumulate><UID>6d1f1f62-1b4e-4a0e-9d59-7e5a1f2b7c11</UID><Actions /><FileSizeTriggerEnabled>true</FileSizeTriggerEnabled><FileSizeUnit>0</FileSizeUnit><FileSize>7</FileSize>
                    <TimeoutTriggerEnabled>false</TimeoutTriggerEnabled><SearchTriggerEnabled>true</SearchTriggerEnabled><SearchType>0</SearchType><SearchTriggerText>end</SearchTriggerText></Accumulate>
                </Actions></ActionList></Port></Ports></Settings>");

            var configuration = LegacyConfigReader.Read<Configuration>(xml);

            var queue = Assert.IsType<NamedPipeQueue>(configuration.VirtualPrinters.Single());
            Assert.EndsWith(@"\Office", queue.PortName);
            var write = Assert.IsType<WriteFile>(queue.Children[0]);
            // Single markers are doubled on reading: "?DocumentName?" becomes "??DocumentName??".
            Assert.Equal(@"c:\out\??DocumentName??.prn", write.Destination);
            Assert.Equal(WriteFile.WriteMode.Append, write.Mode);
            Assert.Null(Assert.IsType<SendMail>(queue.Children[1]).Body);
            // The server and port of the old SendMail move to the global Options.
            Assert.Equal("mail", configuration.Options.SMTPHost);
            Assert.Equal(2525, configuration.Options.SMTPPort);
            var triggers = ((TriggerList)((Accumulate)queue.Children[2]).Children[0]).Children;
            // FileSize 7 with FileSizeUnit 0 is read as a page count of 7, and the search trigger
            // becomes a document name trigger with the same text.
            Assert.Equal(7, Assert.IsType<PageCountTrigger>(triggers[0]).PageCount);
            Assert.Equal("end", Assert.IsType<DocumentNameTrigger>(triggers[1]).SearchText);
            Assert.Equal("Office", LegacyConfigReader.ReadMappings(xml).Single().PrinterName);
        }

        [Theory]
        [InlineData("0.0.0.0", 9300, "127.0.0.1", 9300, 1)]
        [InlineData("127.0.0.1", 9300, "127.0.0.1", 9300, 2)]
        [InlineData("127.0.0.1", 9300, "127.0.0.2", 9300, 0)]
        [InlineData("127.0.0.1", 9300, "127.0.0.1", 9301, 0)]
        public void FindsClashingDirectPorts(string firstAddress, int firstPort, string secondAddress, int secondPort, int clashes)
        {
            var configuration = new Configuration();
            configuration.VirtualPrinters.Add(new DirectPrinterQueue { IPAddress = IPAddress.Parse(firstAddress), PortNumber = firstPort });
            configuration.VirtualPrinters.Add(new DirectPrinterQueue { IPAddress = IPAddress.Parse(secondAddress), PortNumber = secondPort });

            Assert.Equal(clashes, configuration.CheckForClashingPorts().Count());
        }

        [Fact]
        public void StandardPortClashesWithLoopbackDirectPortAndAnotherStandardPort()
        {
            var configuration = new Configuration();
            configuration.VirtualPrinters.Add(new StandardQueue { PortNumber = 9400, Title = "a" });
            configuration.VirtualPrinters.Add(new StandardQueue { PortNumber = 9400, Title = "b" });
            configuration.VirtualPrinters.Add(new StandardQueue { PortNumber = 9401, Title = "c" });
            configuration.VirtualPrinters.Add(new DirectPrinterQueue { IPAddress = IPAddress.Loopback, PortNumber = 9401 });

            // The two queues on 9400 clash with each other, and the standard queue on 9401 clashes
            // with the loopback direct queue on 9401, which makes four entries.
            Assert.Equal(4, configuration.CheckForClashingPorts().Count());
            // 9400 and 9401 are both taken, so the search from 9400 stops at 9402.
            Assert.Equal(9402, configuration.GetNextAvailablePortNumber(9400));
            // StartAll refuses to start while any ports clash.
            Assert.Throws<Exception>(() => configuration.StartAll(new SemaphoreSlim(1)));
        }

        [Fact]
        public void DirectPrinterRunsAJobSentToItsPort()
        {
            // The file name comes from template tags. The printer name of a direct queue includes
            // its port, and the end of the name is checked below.
            var destination = Path.Combine(TestData.Directory, "direct", "?? SerialNumber ??-?? PrinterName | stripinvalidpathcharacters ??.prn");
            var configuration = new Configuration();
            var port = FreePort();
            configuration.VirtualPrinters.Add(new DirectPrinterQueue { IPAddress = IPAddress.Loopback, PortNumber = port, Children = { new WriteFile { Destination = destination } } });
            configuration.StartAll(new SemaphoreSlim(1));
            try
            {
                Send(port, "%!PS-Adobe job data");
                var file = WaitForFile(Path.Combine(TestData.Directory, "direct"));
                Assert.Equal("%!PS-Adobe job data", File.ReadAllText(file));
                Assert.EndsWith($"-Direct TCPIP Printer (Port: {port}).prn", file);
            }
            finally
            {
                // Stopped in finally so the listener is closed even when an assertion fails.
                configuration.StopAll();
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port, which is released again
        /// before it is returned.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void Send(int port, string data)
        {
            // The client is disposed straight after writing, which closes the connection.
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(data);
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        internal static string WaitForFile(string directory)
        {
            // Checks up to 100 times, 100 ms apart, which is about 10 seconds.
            for (var i = 0; i < 100; i++, Thread.Sleep(100))
            {
                var file = Directory.Exists(directory) ? Directory.GetFiles(directory).FirstOrDefault() : null;
                // An empty file is not accepted, because the file can exist before its contents
                // are written.
                if (file != null && new FileInfo(file).Length > 0)
                    return file;
            }
            throw new TimeoutException("No file written to " + directory);
        }
    }
}
