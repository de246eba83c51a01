/*
 * Fires when the DocumentName value of the newest context contains SearchText. The match is
 * ordinal, with IgnoreCase choosing whether letter case counts. The trigger keeps no state:
 * Accumulate and Reset do nothing, and it asks for no wait time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Model.Logging;
using Model.Properties;

namespace Model.Triggers;

[Description("Trigger when search text is found in the document name")]
[DisplayName("Document Name Trigger")]
[TabGroup(TabGroup.Triggers)]
public class DocumentNameTrigger : PersistentObject, ITrigger
{
    public void Accumulate()
    {
    }

    [XmlIgnore]
    [Category("Description")]
    [ReadOnly(true)]
    public string Title
    {
        // Title is always rebuilt from SearchText. The empty setter discards any assigned value.
        get => $"Trigger on documentname variable contains \"{SearchText}\"";

        set
        {
        }
    }

    [XmlAttribute]
    [DisplayName("Search Text")]
    [Description("Text to search for in the document name")]
    [Category("Settings")]
    public string SearchText { get; set; }

    
    [XmlAttribute]
    [DisplayName("Case insensitive search")]
    [Description("Ignore the case when searching for text")]
    [Category("Settings")]
    [DefaultValue(false)]
    public bool IgnoreCase { get; set; }

    [Browsable(false)]
    [XmlIgnore]
    public System.Drawing.Image Icon32 => Resources.documentnametrigger32;

    [Browsable(false)] [XmlIgnore] public System.Drawing.Image Icon64 => Resources.documentnametrigger64;

    public bool IsTriggered(IEnumerable<Context> contexts)
    {
        // Only the last context is examined. A null sequence means no trigger, while an empty
        // sequence makes Last() throw.
        var context = contexts != null ? contexts.Last() : null;
        var comparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var name = context?.GetValue("DocumentName") as string;
        // A null SearchText is treated as empty, and an empty search string is found at index 0,
        // so any non-null name triggers. Example: the name "Invoice_42.pdf" with "invoice" matches
        // only when IgnoreCase is true.
        if (name != null && name.IndexOf(SearchText ?? "", comparison) != -1)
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
