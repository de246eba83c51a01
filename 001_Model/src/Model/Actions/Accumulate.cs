/*
 * Collects incoming documents and their contexts on disk until a trigger fires, then hands the
 * combined data to one child action as a single run. Each call to Run appends the input stream to
 * a .prn file and the context to a .json list, both named after Guid, then asks the trigger
 * whether to fire. When it fires, a new context is built from the last saved context plus all
 * accumulated dictionaries and an open stream over the .prn file, the action runs, and the trigger
 * is reset and both files deleted. TimeoutRun does the same from the saved files when the wait
 * expires.
 */
using Model.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Model.Triggers;

namespace Model.Actions
{
    [DisplayName("Accumulate")]
    [Description("Accumulate documents until a trigger occurs.")]
    [TabGroup(TabGroup.Advanced)]
    public class Accumulate : PersistentObject, ITreeObject, IObjectWithIcon, IParent, IWaitableAction, IAction, IHasGuid, IValidate
    {
        [Browsable(false)]
        [XmlIgnore]
        public Image Icon32 => Properties.Resources.accumulate32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Properties.Resources.accumulate64;

        [XmlAttribute]
        [Category("Settings")]
        [DefaultValue("Accumulate")]
        public string Title { get; set; }

        /// <summary>
        /// Child order is fixed by GetChildType: the trigger belongs at index 0 and the action at
        /// index 1.
        /// </summary>
        [Browsable(false)]
        public List<PersistentObject> Children { get; set; }

        [Browsable(false)]
        public bool FixedChildren => true;

        [Browsable(false)]
        [XmlAttribute]
        public Guid Guid { get; set; }

        /// <summary>
        /// The first IAction child; Children.OfType and First mean any extra actions are ignored.
        /// </summary>
        private IAction Action => Children.OfType<IAction>().First();

        private ITrigger Trigger => Children.OfType<ITrigger>().First();

        public Accumulate()
        {
            Title = this.GetDisplayName();
            Children = new List<PersistentObject>();
            Guid = Guid.NewGuid();
        }

        /// <summary>
        /// Each call adds one document to the batch and may then flush the whole batch, including
        /// this document, in the same call.
        /// </summary>
        public void Run(Context context)
        {
            AppendRawFile(context, GetRawPath());
            // The returned list holds every context saved so far plus this one, so the trigger
            // sees the whole batch.
            var contexts = SaveContext(context);
            var trigger = Children.OfType<ITrigger>().First();
            trigger.Accumulate();
            TriggeredRun(contexts, trigger);
        }

        /// <summary>
        /// Only when the trigger fires is the batch run and then discarded; otherwise the files
        /// stay on disk for the next Run or TimeoutRun.
        /// </summary>
        private void TriggeredRun(IReadOnlyCollection<Context> contexts, ITrigger trigger)
        {
            if (trigger.IsTriggered(contexts))
            {
                try
                {
                    TriggeredRun(contexts);
                }
                finally
                {
                    // Reset and Cleanup sit in finally so a failing action still clears the batch;
                    // the exception is still passed to the caller.
                    trigger.Reset();
                    Cleanup();
                }
            }
        }

        /// <summary>
        /// The private overload's using block disposes the stream before control returns to the
        /// caller's finally, so Cleanup can delete the .prn file, which would fail while it is
        /// still open.
        /// </summary>
        private void TriggeredRun(IReadOnlyCollection<Context> contexts)
        {
            //use last print context for the data, then create a new context and add everything that is .Dictionary
            using (var stream = File.OpenRead(GetRawPath()))
            {
                // The new context starts as a copy of the newest saved context, so single-value
                // fields come from the last document.
                var newContext = new Context(contexts.Last());
                newContext.SetValue("now", DateTime.Now);
                newContext.SetValue("PrintFilePath", "PF", GetRawPath());
                // Accumulated holds the Dictionary of every saved context in arrival order, for
                // example three dictionaries after three documents.
                newContext.SetValue("Accumulated", contexts.Select(c => c.Dictionary));
                // The child action reads the merged output through _stream, the same key
                // AppendRawFile reads input from.
                newContext.SetValue("_stream", stream);
                newContext.SetValue("Size", "si", stream.Length);
                newContext.SetValue("SerialNumber", "SN", SerialNumber.GetSerialNumber());

                Action.Run(newContext);
            }
        }

        /// <summary>
        /// Flushes whatever has been saved when the wait time runs out; unlike Run, exceptions from
        /// the action and from cleanup are logged rather than passed to the caller.
        /// </summary>
        public void TimeoutRun()
        {
            using (var stream = File.OpenRead(GetRawPath()))
            {
                var contexts = ReadContexts();
                var newContext = new Context(contexts.Last());
                newContext.SetValue("now", DateTime.Now);
                newContext.SetValue("PrintFilePath", "PF", GetRawPath());
                newContext.SetValue("Accumulated", contexts.Select(c => c.Dictionary));
                newContext.SetValue("_stream", stream);
                newContext.SetValue("Size", "si", stream.Length);
                newContext.SetValue("SerialNumber", "SN", SerialNumber.GetSerialNumber());

                Trigger.IsTriggered(contexts);
                try
                {
                    Action?.Run(newContext);
                    stream.Close();
                }
                catch (Exception ex)
                {
                    Logger.LogInfo("Error in Accumulate::TimeoutRun" + ex.Message, newContext);
                }
                finally
                {
                    // The stream is closed before Cleanup because deleting the .prn file while it
                    // is open would throw.
                    try
                    {
                        stream.Close();
                        Trigger.Reset();
                        Cleanup();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInfo("Error in Accumulate::TimeoutRun" + ex.Message, newContext);
                    }
                }
            }
        }

        /// <summary>
        /// File names depend on Guid, so after UpdateGUID files saved under the old Guid are no
        /// longer read or deleted.
        /// </summary>
        private string GetRawPath()
        {
            return Path.Combine(Paths.RawDirectory, Guid + ".prn");
        }

        private string GetJsonPath()
        {
            return Path.Combine(Paths.RawDirectory, Guid + ".json");
        }

        /// <summary>
        /// Rewrites the .json file with the full list, so saved contexts persist between runs and
        /// survive until Cleanup.
        /// </summary>
        private List<Context> SaveContext(Context context)
        {
            List<Context> contexts = ReadContexts();
            context.SetValue("Size", "si", context.GetValue("Size"));
            contexts.Add(context);
            using (var stream = File.OpenWrite(GetJsonPath()))
            {
                contexts.ToJson(stream);
            }
            return contexts;
        }

        /// <summary>
        /// A missing file or a null result from FromJson both give an empty list, so the first
        /// document starts a new batch.
        /// </summary>
        private List<Context> ReadContexts()
        {
            string jsonPath = GetJsonPath();
            var contexts = new List<Context>();
            if (File.Exists(jsonPath))
            {
                using (var stream = File.OpenRead(jsonPath))
                {
                    contexts = stream.FromJson<List<Context>>() ??
                        new List<Context>();
                }
            }
            return contexts;
        }

        /// <summary>
        /// Throws ApplicationException when the context has no Stream under _stream.
        /// </summary>
        private void AppendRawFile(Context context, string path)
        {
            if (!(context.GetValue("_stream") is Stream stream))
            {
                throw new ApplicationException("No _stream object in Accumulate::Run");
            }
            // Rewinds so the whole input is copied even if earlier steps already read it;
            // FileMode.Append creates the file on the first document.
            stream.Seek(0, SeekOrigin.Begin);
            using (var file = File.Open(path, FileMode.Append))
            {
                stream.CopyTo(file);
            }
        }

        public void Cleanup()
        {
            File.Delete(GetRawPath());
            File.Delete(GetJsonPath());
        }

        /// <summary>
        /// Returns the smallest wait time among triggers, skipping -1; for example 5000, -1 and
        /// 2000 give 2000, and -1 comes back when no trigger reports a time.
        /// </summary>
        public int GetWaitTime()
        {
            return Children
                .OfType<ITrigger>()
                .Select(t => t.GetWaitTime())
                .Where(t => t != -1)
                .DefaultIfEmpty(-1)
                .Min();
        }

        public Type GetChildType(int index)
        {
            switch (index)
            {
                case 0:
                    return typeof(ITrigger);

                case 1:
                    return typeof(IAction);

                default:
                    return null;
            }
        }

        public void UpdateGUID()
        {
            Guid = Guid.NewGuid();
        }

        public IEnumerable<string> Validate(ITreeObject root)
        {
            if (!HasTrigger(Trigger))
            {
                yield return "The Accumulate action requires at least one trigger condition.";
            }
        }

        /// <summary>
        /// A trigger that is not a TriggerList counts as a condition; a TriggerList counts only if
        /// some nested trigger does, so an empty list, or lists holding only empty lists, fails
        /// validation.
        /// </summary>
        private static bool HasTrigger(ITrigger trigger)
        {
            return !(trigger is TriggerList list) || list.Children.OfType<ITrigger>().Any(HasTrigger);
        }
    }
}
