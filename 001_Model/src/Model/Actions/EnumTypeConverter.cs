/*
 * Converts enum values to and from strings for property editing, preferring the text of a
 * Description attribute on each enum member. When converting from text, a string matching a
 * member's description wins; otherwise the string is parsed as the member name. When converting to
 * text, a member with a Description shows its description and any other member shows its name.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Model.Actions
{
    public class EnumTypeConverter<T> : EnumConverter
    {
        public EnumTypeConverter() : base(typeof(T))
        {
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // For example, a member Fast marked with Description("Quick") is returned for the
            // input "Quick"; the input "Fast" falls through to Enum.Parse below.
            foreach (var field in typeof(T).GetFields())
            {
                if (field.GetCustomAttributes<DescriptionAttribute>()
                    .Where(attribute => attribute.Description == (string) value)
                    .FirstOrDefault() != null)
                    return Enum.Parse(typeof(T), field.Name);
            }

            // Enum.Parse throws ArgumentException when the text matches neither a description nor
            // a member name.
            return Enum.Parse(typeof(T), (string) value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            string name = Enum.GetName(typeof(T), value);

            return typeof(T)
                .GetField(name)
                .GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
