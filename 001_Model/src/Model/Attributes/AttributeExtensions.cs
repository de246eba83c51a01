using System.ComponentModel;
using System.Reflection;

namespace Model
{
    /// <summary>
    /// Reads the display attributes of an object's type.
    /// </summary>
    public static class AttributeExtensions
    {
        public static string GetDisplayName(this object obj)
        {
            return obj.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? obj.GetType().Name;
        }

        public static string GetDescription(this object obj)
        {
            return obj.GetType().GetCustomAttribute<DescriptionAttribute>()?.Description ?? "";
        }

        public static string GetTabGroup(this object obj)
        {
            return (obj.GetType().GetCustomAttribute<TabGroupAttribute>()?.TabGroup ?? TabGroup.Advanced).ToString();
        }
    }
}
