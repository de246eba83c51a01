/*
 * Snapshots a virtual printer's runtime type, description and comma-joined printer names as
 * read-only values. Value equality and the hash are both computed over those three fields, so two
 * snapshots compare equal when all three match.
 */
using System;
using Model;
using Model.Queues;

namespace Manager.UI
{
    public class ShadowDataItem
    {

        /// <summary>
        /// The argument must implement both ITreeObject and IQueue or a cast throws
        /// InvalidCastException; printer names ["A","B"] give the title "A,B".
        /// </summary>
        public ShadowDataItem(PersistentObject virtualPrinter)
        {
            Type        = virtualPrinter.GetType();
            Description = ((ITreeObject)virtualPrinter).GetDescription();
            var queue   = (IQueue)virtualPrinter;
            Title       = string.Join(",", queue.PrinterNames);
        }


        protected bool Equals(ShadowDataItem other)
        {
            return Type == other.Type && Title == other.Title && Description == other.Description;
        }
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ShadowDataItem)obj);
        }
        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the fields by multiplying by 397 and XOR-ing in unchecked arithmetic, so
                // overflow wraps instead of throwing; null fields add 0.
                var hashCode = (Type?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Title?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Description?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public Type Type { get; }
        public string Title { get; }
        public string Description { get; }
    }
}
