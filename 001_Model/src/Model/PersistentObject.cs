/*
 * Gives every configurable object a deep copy by writing it to XML and reading it back with one
 * shared serializer for the abstract base type. The XmlInclude list is what lets that serializer
 * write and read each listed concrete type.
 */
using System.IO;
using System.Xml.Serialization;
using Model.Actions;
using Model.Queues;
using Model.RulesEngine;
using Model.Triggers;

namespace Model
{
    /// <summary>
    /// Base of every configurable object: each concrete type is named here so that one
    /// XmlSerializer of PersistentObject (the configuration, the Manager's clipboard) round-trips it.
    /// </summary>
    [XmlInclude(typeof(Configuration)), XmlInclude(typeof(Options)), XmlInclude(typeof(Rules))]
    [XmlInclude(typeof(DirectPrinterQueue)), XmlInclude(typeof(StandardQueue)), XmlInclude(typeof(NamedPipeQueue))]
    [XmlInclude(typeof(Accumulate)), XmlInclude(typeof(ActionGroup)), XmlInclude(typeof(Conditional))]
    [XmlInclude(typeof(DirectReprint)), XmlInclude(typeof(Failover)), XmlInclude(typeof(FileAttachment))]
    [XmlInclude(typeof(GhostScript)), XmlInclude(typeof(GhostScriptReprint)), XmlInclude(typeof(LoadBalancing))]
    [XmlInclude(typeof(LogMessage)), XmlInclude(typeof(PowerShellAction)), XmlInclude(typeof(Reprint))]
    [XmlInclude(typeof(RunAs)), XmlInclude(typeof(RunProgram)), XmlInclude(typeof(Actions.Script.Script))]
    [XmlInclude(typeof(SendMail)), XmlInclude(typeof(WriteFile))]
    [XmlInclude(typeof(DocumentNameTrigger)), XmlInclude(typeof(FileSizeTrigger)), XmlInclude(typeof(PageCountTrigger))]
    [XmlInclude(typeof(TextSearchTrigger)), XmlInclude(typeof(TimeoutTrigger)), XmlInclude(typeof(TriggerList))]
    public abstract class PersistentObject
    {
        /// <summary>
        /// Built once and reused, because constructing an XmlSerializer is costly; serializing a
        /// concrete type that is not listed above throws.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PersistentObject));

        public PersistentObject DeepClone()
        {
            using (var stream = new MemoryStream())
            {
                // Only state the serializer writes is copied, and other members come back with
                // their constructor values. The rewind is needed because Serialize leaves the
                // position at the end, where Deserialize would find no XML.
                Serializer.Serialize(stream, this);
                stream.Seek(0, SeekOrigin.Begin);
                return (PersistentObject)Serializer.Deserialize(stream);
            }
        }
    }
}
