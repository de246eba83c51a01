/*
 * Converts a legacy XML configuration into the model's object tree. Read looks at the element name
 * and passes the element to one private reader for that name. Readers for elements that hold an
 * Actions list call ReadActions, which calls Read again for each child, so nested actions are
 * built depth-first. ReadSettings is the root reader: it builds a Configuration with Before/After
 * action groups, virtual printers from Ports, and SMTP options taken from the first SendMail
 * found. ReadMappings runs separately and gives printer mappings whose pipe names match the ones
 * ReadPort builds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Model.Actions;
using Model.Actions.Script;
using Model.Queues;
using Model.Triggers;
using Formatting = Newtonsoft.Json.Formatting;

namespace Model
{
    public static class LegacyConfigReader
    {
        /// <summary>
        /// The result is cast with `as`, so a reader whose type isn't T yields null rather than
        /// throwing. Before and After are unwrapped to their inner ActionList, so both give an
        /// ActionGroup. A null element fails at xml.Name, and an unknown name throws
        /// ApplicationException.
        /// </summary>
        public static T Read<T>(XElement xml) where T : class
        {
            switch (xml.Name.ToString())
            {
                case "Accumulate":
                    return ReadAccumulate(xml) as T;
                case "Actions":
                    return ReadActions(xml) as T;
                case "ActionList":
                    return ReadActionList(xml) as T;
                case "After":
                    return Read<T>(xml.Element("ActionList"));
                case "Before":
                    return Read<T>(xml.Element("ActionList"));
                case "Conditional":
                    return ReadConditional(xml) as T;
                case "Failover":
                    return ReadFailover(xml) as T;
                case "LoadBalancing":
                    return ReadLoadBalancing(xml) as T;
                case "LogMessage":
                    return ReadLogMessage(xml) as T;
                case "Port":
                    return ReadPort(xml) as T;
                case "Ports":
                    return ReadPorts(xml) as T;
                case "RePrint":
                    return ReadReprint(xml) as T;
                case "RunAs":
                    return ReadRunAs(xml) as T;
                case "RunProgram":
                    return ReadRunProgram(xml) as T;
                case "Script":
                    return ReadScript(xml) as T;
                case "Settings":
                    return ReadSettings(xml) as T;
                case "SendMail":
                    return ReadSendMail(xml) as T;
                case "WriteFileOut":
                    return ReadWriteFileOut(xml) as T;
                default:
                    throw new ApplicationException($"Unrecognised xml element {xml.Name} reading legacy config");
            }
        }

        private static Conditional ReadConditional(XElement xml)
        {
            // The action is the first child that isn't Expression; First throws if Expression is
            // the only child. Only that one action is wrapped.
            var action = Read<PersistentObject>(xml.Elements().First(el => el.Name.ToString() != "Expression"));

            return new Conditional
            {
                Expression = xml.Element("Expression")?.Value,
                Children = new System.Collections.Generic.List<PersistentObject> {action}
            };
        }

        private static LogMessage ReadLogMessage(XElement xml)
        {
            return new LogMessage
            {
                Message = ConvertTemplate(xml?.Element("Message")?.Value),
                Error = xml?.Element("LogError")?.Value == "true"
            };
        }

        private static RunAs ReadRunAs(XElement xml)
        {
            return new RunAs
            {
                UserName = xml?.Element("Account")?.Value,
                Domain = xml?.Element("Domain")?.Value,
                Password = new PasswordString(xml?.Element("Password")?.Value),
                Children = ReadActions(xml?.Element("Actions"))
            };
        }

        private static Accumulate ReadAccumulate(XElement xml)
        {
            var accumulate = new Accumulate
            {
                Guid = new Guid(xml?.Element("UID")?.Value ?? Guid.NewGuid().ToString()),
                Children = new System.Collections.Generic.List<PersistentObject> { new TriggerList(), new ActionGroup() }
            };
            
            // Children were created as TriggerList then ActionGroup, so each OfType lookup finds
            // exactly one.
            accumulate.Children.OfType<ActionGroup>().First().Children = ReadActions(xml?.Element("Actions"));

            var trigger = accumulate.Children.OfType<TriggerList>().First();
            
            // The explicit XElement casts throw when the element is missing, so every *Enabled
            // flag, and each value it switches on, must be present.
            if ((bool) xml?.Element("FileSizeTriggerEnabled"))
            {
                // Unit 0 reads FileSize as a page count. Any other unit reads it as megabytes,
                // converted to bytes: FileSize 5 gives 5 × 1024 × 1024 = 5242880.
                if ((int) xml?.Element("FileSizeUnit") == 0)
                    trigger.Children.Add(new PageCountTrigger {PageCount = (int) xml?.Element("FileSize")});
                else
                    trigger.Children.Add(new FileSizeTrigger {Size = (int) xml?.Element("FileSize") * 1024 * 1024});
            }

            if ((bool) xml?.Element("TimeoutTriggerEnabled"))
                trigger.Children.Add(new TimeoutTrigger { Seconds = (int) xml?.Element("TimeoutSeconds")});

            // The else belongs to the inner if: SearchType 0 matches on the document name, and any
            // other value searches the text.
            if ((bool) xml?.Element("SearchTriggerEnabled"))
                if ((int) xml?.Element("SearchType") == 0)
                    trigger.Children.Add(new DocumentNameTrigger {SearchText = xml?.Element("SearchTriggerText")?.Value});
                else
                    trigger.Children.Add(new TextSearchTrigger {Text = xml?.Element("SearchTriggerText")?.Value});
            
            return accumulate;
        }

        private static SendMail ReadSendMail(XElement xml)
        {
            // To and From are copied verbatim, while Subject, Body and the attachment fields pass
            // through ConvertTemplate.
            return new SendMail
            {
                To = xml?.Element("To")?.Value,
                From = xml?.Element("From")?.Value,
                Subject = ConvertTemplate(xml?.Element("Subject")?.Value),
                Body = ConvertTemplate(xml?.Element("Body")?.Value),
                Children = string.IsNullOrEmpty(xml?.Element("Attachment")?.Value)
                    ? new System.Collections.Generic.List<PersistentObject>()
                    : new System.Collections.Generic.List<PersistentObject>
                    {
                        new FileAttachment
                        {
                            Path = ConvertTemplate(xml.Element("Attachment")?.Value),
                            AttachmentName = ConvertTemplate(xml.Element("AttachmentName")?.Value)
                        }                        
                    }
            };                    
        }

        private static Script ReadScript(XElement xml)
        {
            return new Script
            {
                Language = (ScriptLanguage) Enum.Parse(typeof(ScriptLanguage), xml?.Element("Language")?.Value ?? "VBScript"),
                Code = xml?.Element("Code")?.Value
            };
        }

        private static RunProgram ReadRunProgram(XElement xml)
        {
            return new RunProgram
            {
                Program = xml?.Element("Program")?.Value,
                Parameters = ConvertTemplate(xml?.Element("Parameters")?.Value),
                Timeout = (int) xml?.Element("Timeout"),
                PipeStdErrToLog = xml?.Element("StdErr")?.Value == "true",
                PipeStdOutToLog = xml?.Element("StdOut")?.Value == "true"
            };
        }
        
        private static WriteFile ReadWriteFileOut(XElement xml)
        {
            return new WriteFile
            {
                Destination = ConvertTemplate(xml?.Element("Path")?.Value),
                Mode = xml?.Element("Append")?.Value == "true" ? WriteFile.WriteMode.Append : WriteFile.WriteMode.Overwrite
            };
        }

        private static System.Collections.Generic.List<PersistentObject> ReadActions(XElement xml)
        {
            // Null input gives null, not an empty list. Each child element is dispatched through
            // Read, so an unrecognised child throws.
            return xml?.Elements().Select(Read<PersistentObject>).ToList();
        }
      
        private static ActionGroup ReadActionList(XElement xml)
        {
            // Load balancing inside an ActionList is rejected outright. With a null element, the
            // reader returns an ActionGroup whose Title and Children are null.
            if (xml?.Element("EnableLoadBalancing")?.Value == "true")
                throw new ApplicationException("No support for load balancing in ActionList");
            
            return new ActionGroup
            {
                Title = xml?.Element("Label")?.Value,
                Children = ReadActions(xml?.Element("Actions"))
            };
        }

        private static Failover ReadFailover(XElement xml)
        {
            return new Failover
            {
                Title = xml?.Element("Label")?.Value,
                Children = ReadActions(xml?.Element("Actions"))
            };
        }
        
        private static LoadBalancing ReadLoadBalancing(XElement xml)
        {
            return new LoadBalancing
            {
                Guid = new Guid(xml?.Element("UID")?.Value ?? Guid.NewGuid().ToString()),
                Children = ReadActions(xml?.Element("Actions"))
            };
        }
        
        private static NamedPipeQueue ReadPort(XElement xml)
        {
            // ActionList must exist, because Read fails on a null element. Only the group's
            // children are kept; its Label is used below to name the pipe.
            var list = Read<ActionGroup>(xml?.Element("ActionList"));
            
            return new NamedPipeQueue
            {
                PortName = "\\\\.\\pipe\\com.garrovel.port\\" + xml?.Element("ActionList")?.Element("Label")?.Value,
                Children = list.Children
            };
        }
        
        private static System.Collections.Generic.List<PersistentObject> ReadPorts(XElement xml)
        {
            // Before and After are skipped because ReadSettings reads them itself as
            // Options.Before and Options.After. Every other child goes through Read.
            return xml?.Elements()
                .Where(x => x.Name != "Before" && x.Name != "After")
                .Select(Read<PersistentObject>)
                .ToList();
        }
        
        private static Reprint ReadReprint(XElement xml)
        {
            return new Reprint
            {
                SpoolPausedJob = xml.Element("SpoolPausedJob")?.Value == "true",
                PrinterName = ConvertTemplate(xml.Element("PrinterName")?.Value)
            };
        }

        private static Configuration ReadSettings(XElement xml)
        {
            // When Ports/Before/ActionList is absent, before is null and ReadActionList still
            // returns an ActionGroup with null fields.
            var before = xml.Element("Ports")
                ?.Element("Before")
                ?.Element("ActionList");

            var after = xml.Element("Ports")
                ?.Element("After")
                ?.Element("ActionList");

            var config = new Configuration
            {
                Options =
                {
                    Before = ReadActionList(before),
                    After = ReadActionList(after)
                }
            };

            // ReadPorts returns null only when there is no Ports element; each port it yields
            // becomes a virtual printer.
            var ports = ReadPorts(xml.Element("Ports"));

            if (ports != null)
                foreach (var virtualPrinter in ports)
                    config.VirtualPrinters.Add(virtualPrinter);
            
            // Descendants searches the whole Settings tree, so the first SendMail action anywhere,
            // such as one inside a port's actions, supplies the global SMTP settings.
            var sendMail = xml.Descendants("SendMail").FirstOrDefault();
            if (sendMail != null)
            {
                config.Options.SMTPHost = sendMail.Element("Server")?.Value;

                // Port is preferred over RemotePort. A value that doesn't parse as an int leaves
                // SMTPPort at its default.
                var port = sendMail.Element("Port")?.Value ?? sendMail.Element("RemotePort")?.Value;
                if (port != null && int.TryParse(port, out var p))
                    config.Options.SMTPPort = p;
                
                // Once a SendMail exists, UseNameAndPassword is required, because the bool cast
                // throws on a missing element.
                config.Options.SMTPUseAuthentication = (bool) sendMail.Element("UseNameAndPassword");
                config.Options.SMTPUsername = sendMail.Element("UserName")?.Value;
                config.Options.SMTPPassword = new PasswordString(sendMail.Element("Password")?.Value);
            }

            return config;
        }

        private static string ConvertTemplate(string value)
        {
            // Doubles every question mark, so "Job ?" becomes "Job ??"; null passes through
            // unchanged.
            return value?.Replace("?", "??");
        }

        public static System.Collections.Generic.List<PrinterMapping> ReadMappings(XElement xml)
        {
            // HasElements keeps Port elements that hold an ActionList and drops leaf elements
            // named Port, such as the numeric SMTP Port inside SendMail. Each mapping lists one
            // pipe name, built the same way as in ReadPort.
            return xml.Descendants("Port").Where(element => element.HasElements).Select(port => new PrinterMapping()
            {
                PrinterName = port.Element("ActionList")?.Element("Label")?.Value,
                PrinterDriver = port.Element("DriverName")?.Value,
                PortNames = new System.Collections.Generic.List<string>()
                {
                    "\\\\.\\pipe\\com.garrovel.port\\" + port.Element("ActionList")?.Element("Label")?.Value
                }
            })
            .ToList();
        }

    }
}
