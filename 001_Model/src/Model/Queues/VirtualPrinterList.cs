/*
 * Holds the configured virtual printers as a bindable list and starts or stops every entry that is
 * an IQueue, using one shared configuration and semaphore.
 */
using Model.ServiceStatus;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Model.Logging;

namespace Model.Queues
{
    public partial class VirtualPrinterList : BindingList<PersistentObject>
    {
        public void RemoveAll(System.Func<PersistentObject, bool> predicate)
        {
            // Walking backwards keeps indices of unvisited items valid after RemoveAt.
            for (var i = Count - 1; i >= 0; i--)
            {
                var item = this[i];
                if (!predicate.Invoke(item)) continue;
                RemoveAt(i);
            }
        }

        public void Replace(int index, PersistentObject obj)
        {
            this[index] = obj;
        }

        public void Stop()
        {
            // Queues stop in parallel, and the call returns once every Stop has finished.
            Parallel.ForEach(this.OfType<IQueue>(), queue => queue.Stop());

        }

        public void Start(Configuration config, SemaphoreSlim semaphore)
        {
            // Queues start one at a time, in list order.
            foreach (var iQueue in this.OfType<IQueue>())
            {
                Start(iQueue, config, semaphore);
            }
            Logger.LogInfo($"{ServiceStatusManagerFactory.GetServiceStatusManager().GetServiceName()} service started.");
        }
    }
}
