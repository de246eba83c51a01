/*
 * Wraps each printer in a bindable ShadowDataItem and gives the list value equality: lists are
 * equal when their items are equal in order.
 */
using System.ComponentModel;
using System.Linq;
using Model.Queues;

namespace Manager.UI
{
    public class ShadowDataSource : BindingList<ShadowDataItem>
    {
        public ShadowDataSource(VirtualPrinterList virtualPrinters)
        {
            foreach (var printer in virtualPrinters)
            {
                Add(new ShadowDataItem(printer));
            }
        }

        protected bool Equals(ShadowDataSource other)
        {
            return this.SequenceEqual(other);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same type, so a subclass instance never compares equal.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ShadowDataSource) obj);
        }

        public override int GetHashCode()
        {
            // Combines item hashes in order, so reordering usually changes the hash; an empty list
            // hashes to 0.
            return this.Aggregate(0, (current, item) => (current * 397) ^ item.GetHashCode());
        }
    }
}
