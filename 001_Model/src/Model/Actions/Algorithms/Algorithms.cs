using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Model.Actions.Algorithms
{
    public enum Algorithm
    {
        [Description("Round Robin")] RoundRobin,
        [Description("Random")] Random,
        [Description("Total Load")] TotalLoad
    }

    /// <summary>
    /// Picks the action of a load balancing pool that runs the next job.
    /// </summary>
    public interface IAlgorithm
    {
        IAction GetAction(Context context, List<IAction> pool);
        void Complete(Context context, IAction action);
    }

    /// <summary>Each action of the pool in turn.</summary>
    public class RoundRobinAlgorithm : IAlgorithm
    {
        private IAction _last;

        public IAction GetAction(Context context, List<IAction> pool)
        {
            return pool[(pool.IndexOf(_last) + 1) % pool.Count];
        }

        public void Complete(Context context, IAction action)
        {
            _last = action;
        }
    }

    /// <summary>Any action of the pool, at random.</summary>
    public class RandomAlgorithm : IAlgorithm
    {
        private readonly Random _random = new Random();

        public IAction GetAction(Context context, List<IAction> pool)
        {
            return pool[_random.Next(pool.Count)];
        }

        public void Complete(Context context, IAction action)
        {
        }
    }

    /// <summary>The action that has been given the fewest pages so far.</summary>
    public class TotalLoadAlgorithm : IAlgorithm
    {
        private readonly Dictionary<IAction, long> _pages = new Dictionary<IAction, long>();

        public IAction GetAction(Context context, List<IAction> pool)
        {
            return pool.OrderBy(action => _pages.TryGetValue(action, out var pages) ? pages : 0).First();
        }

        public void Complete(Context context, IAction action)
        {
            var pages = context.GetValue("TotalPages");
            var copies = context.GetValue("Copies");
            _pages.TryGetValue(action, out var total);
            _pages[action] = total + (pages is int ? pages : 1) * (copies is int ? copies : 1);
        }
    }
}
