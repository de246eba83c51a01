/*
 * Fires when the ASCII bytes of Text occur anywhere in the "_stream" stream of the newest context.
 * The search is a plain byte scan that restarts one offset later after each mismatch, so it needs
 * a seekable stream and leaves the stream's position wherever it stopped. Setting Text rebuilds
 * Title. The trigger keeps no state and asks for no wait time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Model.Properties;

namespace Model.Triggers;

[DisplayName("Text Search Trigger")]
[Description("Trigger on an ASCII text search in the document")]
[TabGroup(TabGroup.Triggers)]
public class TextSearchTrigger : PersistentObject, ITrigger
{
    private string _text;

    public TextSearchTrigger()
    {
        Text = "ABCD";
    }

    public void Accumulate()
    {
    }

    [XmlIgnore]
    [Category("Description")]
    [ReadOnly(true)]
    public string Title { get; set; }

    [Browsable(false)]
    [XmlIgnore]
    public System.Drawing.Image Icon32 => Resources.textsearchtrigger32;

    [Browsable(false)]
    [XmlIgnore]
    public System.Drawing.Image Icon64 => Resources.textsearchtrigger64;

    [XmlAttribute]
    [Description("Text to search for in document.")]
    [Category("Settings")]
    public string Text
    {
        get => _text;
        set
        {
            Title = "Trigger on a search for the text \"" + value + "\"";
            _text = value;
        }
    }

    public bool IsTriggered(IEnumerable<Context> contexts)
    {
        // Only the last context is searched. An empty sequence makes Last() throw, and a null
        // entry raises the ApplicationException below.
        var context = contexts.Last();
        if (context == null) 
            throw new ApplicationException("Context missing in contexts in TextSearchTrigger");
        var stream = context.GetValue("_stream") as Stream;
        if (stream == null)
            throw new ApplicationException("Missing stream in TextSearchTrigger");

        // The ASCII encoder turns each non-ASCII character into '?', so such text searches for
        // literal question marks.
        var searchValue = System.Text.Encoding.ASCII.GetBytes(Text);
        // Empty search text matches any stream.
        if (searchValue.Length == 0)
            return true;

        // Example: searching "ABCD" in "xABCD" fails at offset 0 on 'x', then matches all four
        // bytes from offset 1 and returns true.
        var start = 0L;
        while (true)
        {
            stream.Seek(start, SeekOrigin.Begin);
            for (var i = 0; i < searchValue.Length; ++i)
            {
                var value = stream.ReadByte();
                // Running out of bytes partway through a comparison means no later offset can hold
                // a full match either, so the search ends.
                if (value == -1) // At end of stream
                    return false;
                if (value != searchValue[i])
                    break;
                if (i == searchValue.Length - 1)
                    return true;
            }

            ++start;
        }
    }

    public void Reset()
    {
    }

    public int GetWaitTime() => -1;
}
