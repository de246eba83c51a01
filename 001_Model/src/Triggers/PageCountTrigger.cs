/*
 * Fires once the pages printed across all supplied contexts, counting copies, reach PageCount
 * (default 100). Setting PageCount rebuilds Title. Accumulate and Reset do nothing, since the
 * count is recomputed from the contexts on each check.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Model.Logging;
using Model.Properties;

namespace Model.Triggers;

[Description("Trigger when a certain number of pages has been reached")]
[DisplayName("Page Count Trigger")]
[TabGroup(TabGroup.Triggers)]
public class PageCountTrigger : PersistentObject, ITrigger
{
    private int _pageCount;

    [Category("Description")]
    [XmlIgnore]
    [ReadOnly(true)]
    public string Title { get; set; }

    [XmlAttribute]
    [Category("Settings")]
    [DisplayName("Page Count")]
    [Description("The number of pages to accumulate before triggering the actions.")]
    [DefaultValue(100)]
    public int PageCount
    {
        get => _pageCount;
        set
        {
            _pageCount = value;
            Title = $"Trigger on {_pageCount} pages";
        }
    }

    [Browsable(false)]
    [XmlIgnore]
    public System.Drawing.Image Icon32 => Resources.pagecounttrigger32;

    [Browsable(false)] [XmlIgnore] public System.Drawing.Image Icon64 => Resources.pagecounttrigger64;

    public PageCountTrigger()
    {
        // Assigning through the property also fills in Title.
        PageCount = 100;
    }

    public void Accumulate()
    {
    }

    public bool IsTriggered(IEnumerable<Context> contexts)
    {
        var pages = 0;
        foreach (var context in contexts)
        {
            // A missing or non-int TotalPages counts as one page, and a missing or non-int Copies
            // counts as one copy.
            var n = context.GetValue("TotalPages");
            if (!(n is int))
                n = 1;
            var c = context.GetValue("Copies");
            if (!(c is int))
                c = 1;

            // Example: one context with 10 pages and 3 copies plus one context with no values
            // gives 30 + 1 = 31 pages.
            pages += (int) (n * c);
        }

        if (pages >= PageCount)
        {
            Logger.LogInfo($"'{Title}' triggered in Accumulate action");
            return true;
        }

        return false;
    }

    public void Reset()
    {
    }

    public int GetWaitTime() => -1; // No wait time
}
