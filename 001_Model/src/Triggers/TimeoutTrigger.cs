/*
 * Fires once Seconds have passed since the last Accumulate call, which records the time of the
 * latest document. Reset clears that time, so the trigger stays quiet until the next Accumulate.
 * GetWaitTime tells the caller how many milliseconds remain before the timeout, so it can wait
 * that long. The trigger ignores the contexts and uses local clock time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Model.Logging;
using Model.Properties;

namespace Model.Triggers;

[DisplayName("Timeout Trigger")]
[Description("Trigger after a set time since the last document.")]
[TabGroup(TabGroup.Triggers)]
public class TimeoutTrigger : PersistentObject, ITrigger
{
    private DateTime? _lastTime;
    private int _seconds;

    public TimeoutTrigger()
    {
        Seconds = 60;
    }

    [XmlAttribute]
    [Category("Settings")]
    [DefaultValue(60)]
    [Description("Time in seconds to wait since last document before triggering.")]
    public int Seconds
    {
        get => _seconds;
        set
        {
            _seconds = value;
            // Values above one get "seconds". A value of one gets a trailing space instead of 's'.
            Title = $"Trigger on timeout of {value} second{(value > 1 ? 's' : ' ')}";
        }
    }

    [XmlIgnore]
    [Category("Description")]
    [ReadOnly(true)]
    public string Title { get; set; }

    [Browsable(false)]
    [XmlIgnore]
    public System.Drawing.Image Icon32 => Resources.timeouttrigger32;

    [Browsable(false)] [XmlIgnore] public System.Drawing.Image Icon64 => Resources.timeouttrigger64;

    public void Accumulate()
    {
        _lastTime = DateTime.Now;
    }

    public bool IsTriggered(IEnumerable<Context> contexts)
    {
        // The trigger never fires before the first Accumulate or after a Reset.
        if (_lastTime != null && _lastTime + TimeSpan.FromSeconds(Seconds) <= DateTime.Now)
        {
            Logger.LogInfo($"'{Title}' triggered in Accumulate action");
            return true;
        }

        return false;
    }

    public void Reset()
    {
        _lastTime = null;
    }

    public int GetWaitTime()
    {
        if (_lastTime != null)
        {
            // Example: if the last document came 45 s ago with Seconds at 60, the wait is 15000
            // ms. An overdue timeout returns 0, and the fraction of a millisecond is truncated.
            var wait = (_lastTime.Value + TimeSpan.FromSeconds(Seconds) - DateTime.Now).TotalMilliseconds;
            return wait < 0 ? 0 : (int) wait;
        }

        return -1;
    }
}
