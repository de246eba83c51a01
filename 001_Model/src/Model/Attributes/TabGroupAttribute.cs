using System;

namespace Model
{
    public enum TabGroup
    {
        Standard,
        File,
        Execute,
        Internet,
        Ghostscript,
        Advanced,
        Legacy,
        Triggers,
        Attachments
    }

    /// <summary>
    /// The tab of the object selector that a type is offered on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TabGroupAttribute : Attribute
    {
        public TabGroupAttribute(TabGroup tabGroup)
        {
            TabGroup = tabGroup;
        }

        public TabGroup TabGroup { get; }
    }
}
