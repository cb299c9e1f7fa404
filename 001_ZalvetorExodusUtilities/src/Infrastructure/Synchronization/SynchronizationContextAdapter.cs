using System;
using System.Threading;

namespace Zalvetor.Exodus.Infrastructure.Synchronization
{
    /// <summary>
    /// Posts actions to the synchronization context that was current when it was made, or to a new
    /// one (the thread pool) when there was none.
    /// </summary>
    public class SynchronizationContextAdapter : ISynchronizationContext
    {
        private readonly SynchronizationContext _context;

        public SynchronizationContextAdapter()
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public void BeginInvoke(Action action)
        {
            _context.Post(state => action(), null);
        }
    }
}
