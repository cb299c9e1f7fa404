using System;

namespace Zalvetor.Exodus.Infrastructure.Synchronization
{
    /// <summary>
    /// Runs actions on the context that listeners expect, such as the UI thread.
    /// </summary>
    public interface ISynchronizationContext
    {
        void BeginInvoke(Action action);
    }
}
