using System.ComponentModel;
using System.Linq;

namespace Model
{
    /// <summary>
    /// Offers the installed printers by name, while any other text (a template) may still be typed.
    /// </summary>
    public class PrinterTypeConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(WinINI.GetKeys("Devices").OrderBy(name => name).ToList());
        }
    }

    public class IPAddressTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            return value is string text ? System.Net.IPAddress.Parse(text.Trim()) : base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>
    /// Asks the user for an installed driver in place of one that a restored printer needs.
    /// </summary>
    public interface ISelectAlternateDriverFormPresenter
    {
        string RequestedDriver { get; set; }
        string PrinterName { get; set; }
        string Driver { get; }
        bool DoForAll { get; }
        System.Windows.Forms.DialogResult Show();
        object Invoke(System.Delegate method);
    }
}
