/*
 * Tries its child actions one after another and stops at the first one that runs without throwing.
 * Children implementing IStatus are asked first and skipped when unavailable, and each exception
 * is logged and the next child tried. The context key LastPrinter is cleared at the start and set
 * to the name of the child that succeeded, so it stays null when every child fails or is skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using Model.Logging;

namespace Model.Actions
{
    [DisplayName("Failover")]
    [Description("Try each action sequentially until one succeeds.")]
    [TabGroup(TabGroup.Advanced)]
    public class Failover : PersistentObject, IAction, IParent, ITreeObject, IObjectWithIcon
    {
        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32 => Properties.Resources.failover32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Properties.Resources.failover64;

        [Browsable(false)]
        public bool FixedChildren => false;

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        public void Run(Context context)
        {
            // Cleared first so a value left by an earlier run cannot survive a run in which
            // nothing succeeds.
            context?.SetValue("LastPrinter", (string)null);
            foreach (var action in Children.OfType<IAction>())
            {
                try
                {
                    if (action is IStatus status)
                    {
                        var st = status.GetStatus(context);
                        if (!st.Available)
                        {
                            Logger.LogInfo("Failover skipping action: " + st.Message, context);
                            continue;
                        }
                    }
                    action.Run(context);
                    // For a Reprint the printer name is recorded, otherwise the title; for
                    // example, if the first child throws and the second succeeds, LastPrinter
                    // holds the second child's name.
                    context?.SetValue("LastPrinter", (action as Reprint)?.PrinterName ?? (action as ITreeObject)?.Title);
                    return;
                }
                catch (Exception ex)
                {
                    // The exception is not passed on, so when every child fails Run still returns
                    // normally.
                    Logger.LogInfo("Failover action exception, continuing: " + ex.Message, context);
                }
            }
        }

        [XmlAttribute]
        [Category("Description")]
        public string Title { get; set; } = "Failover";

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; } = new List<PersistentObject>();
    }
}
