using System.ComponentModel;
using System.Xml.Serialization;

namespace Model.Actions
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Retry
    {
        [XmlAttribute]
        [DisplayName("Retry On Failure")]
        [Description("Run the action again when it fails.")]
        [DefaultValue(false)]
        public bool RetryOnFailure { get; set; }

        [XmlAttribute]
        [DisplayName("Maximum Retries")]
        [Description("The number of attempts before the action fails.")]
        [DefaultValue(5)]
        public int MaximumRetries { get; set; } = 5;

        [DisplayName("Time Between Retries")]
        [Description("The time to wait before the next attempt.")]
        public Interval TimeBetweenRetries { get; set; } = new Interval(1, Interval.UnitOfMeasure.Seconds);

        public override bool Equals(object obj)
        {
            return obj is Retry other && RetryOnFailure == other.RetryOnFailure && MaximumRetries == other.MaximumRetries &&
                   Equals(TimeBetweenRetries, other.TimeBetweenRetries);
        }

        public override int GetHashCode()
        {
            return (RetryOnFailure ? 1 : 0) ^ MaximumRetries ^ (TimeBetweenRetries?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return RetryOnFailure ? $"{MaximumRetries} times, every {TimeBetweenRetries}" : "No";
        }
    }
}
