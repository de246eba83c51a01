/*
 * Combines child triggers into one. Accumulate and Reset are forwarded to every child, and the
 * list triggers when any child does. Every child must implement ITrigger, or the casts throw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Model.Properties;

namespace Model.Triggers;

[Description("Collection of Triggers")]
[DisplayName("Trigger List")]
[TabGroup(TabGroup.Triggers)]
public class TriggerList : PersistentObject, ITrigger, IParent
{
    [Browsable(false)] public bool FixedChildren => false;

    [DefaultValue("Trigger List")]
    [Category("Description")]
    [XmlAttribute]
    public string Title { get; set; } = "Trigger List";

    [Browsable(false)] public List<PersistentObject> Children { get; set; } = new();

    [Browsable(false)] [XmlIgnore] public System.Drawing.Image Icon32 => Resources.triggerlist32;

    [Browsable(false)] [XmlIgnore] public System.Drawing.Image Icon64 => Resources.triggerlist64;

    public void Accumulate()
    {
        foreach (var trigger in Children.Cast<ITrigger>())
            trigger.Accumulate();
    }

    public bool IsTriggered(IEnumerable<Context> contexts)
    {
        // Any stops at the first child that triggers, so later children are not checked and do not
        // log.
        return Children.Cast<ITrigger>().Any(trigger => trigger.IsTriggered(contexts));
    }

    public void Reset()
    {
        foreach (var trigger in Children.Cast<ITrigger>())
            trigger.Reset();
    }

    /// <summary>
    /// Children returning -1 have no wait and are ignored. Example: waits of -1, 15000 and 3000
    /// give 3000, and if every child returns -1 (or there are none) the result is -1.
    /// </summary>
    public int GetWaitTime() =>
        Children.Cast<ITrigger>()
            .Select(t => t.GetWaitTime())
            .Where(t => t != -1)
            .DefaultIfEmpty(-1)
            .Min();

    /// <summary>
    /// Every position accepts an ITrigger, whatever the index.
    /// </summary>
    public Type GetChildType(int index)
    {
        return typeof(ITrigger);
    }
}
