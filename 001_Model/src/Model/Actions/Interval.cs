using System.ComponentModel;
using System.Xml.Serialization;

namespace Model.Actions
{
    [Editor("Manager.TypeEditors.IntervalTypeEditor.IntervalTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
    public class Interval
    {
        public enum UnitOfMeasure
        {
            Seconds,
            Minutes,
            Hours
        }

        public Interval()
        {
        }

        public Interval(int every, UnitOfMeasure unit)
        {
            Every = every;
            Unit = unit;
        }

        [XmlAttribute]
        public int Every { get; set; }

        [XmlAttribute]
        public UnitOfMeasure Unit { get; set; }

        public System.TimeSpan TimeSpan()
        {
            switch (Unit)
            {
                case UnitOfMeasure.Minutes:
                    return System.TimeSpan.FromMinutes(Every);
                case UnitOfMeasure.Hours:
                    return System.TimeSpan.FromHours(Every);
                default:
                    return System.TimeSpan.FromSeconds(Every);
            }
        }

        public override bool Equals(object obj)
        {
            return obj is Interval other && Every == other.Every && Unit == other.Unit;
        }

        public override int GetHashCode()
        {
            return Every * 3 + (int)Unit;
        }

        public override string ToString()
        {
            return $"{Every} {Unit.ToString().ToLower()}";
        }
    }
}
