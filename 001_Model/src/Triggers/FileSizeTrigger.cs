/*
 * Fires once the "Size" values across all supplied contexts add up to at least Size bytes. The
 * default of 1048576 is one mebibyte. Setting Size also rebuilds Title, and the trigger keeps no
 * state between calls.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Model.Logging;
using Model.Properties;

namespace Model.Triggers;

[DisplayName("File Size Trigger")]
[Description("Trigger when the accumulated size has reached a specified level.")]
[TabGroup(TabGroup.Triggers)]
public class FileSizeTrigger : PersistentObject, ITrigger
{
    private long _size;

    public FileSizeTrigger()
    {
        // Assigning through the property, not the field, also fills in Title.
        Size = 1048576;
    }

    [XmlAttribute]
    [Category("Settings")]
    [DefaultValue(1048576L)]
    [Description("The accumulated size in bytes to trigger on")]
    public long Size
    {
        get => _size;
        set
        {
            Title = $"Trigger on accumulated size >= {value} bytes";
            _size = value;
        }
    }

    [XmlIgnore]
    [Category("Description")]
    [ReadOnly(true)]
    public string Title { get; set; }

    [Browsable(false)] [XmlIgnore] public System.Drawing.Image Icon32 => Resources.sizetrigger32;

    [Browsable(false)] [XmlIgnore] public System.Drawing.Image Icon64 => Resources.sizetrigger64;

    public void Accumulate()
    {
    }

    /// <summary>
    /// Only values boxed as long are summed, and values of other types are skipped. Example: sizes
    /// 600000 and 500000 sum to 1100000, which is at least 1048576, so it triggers. A null contexts
    /// sequence throws.
    /// </summary>
    public bool IsTriggered(IEnumerable<Context> contexts) => contexts.Select(context => context.GetValue("Size"))
        .Where(size => size != null).OfType<long>().Sum() >= Size;

    public void Reset()
    {
    }

    public int GetWaitTime() => -1; // No wait time
}
