/*
 * Runs an action on a WPF dispatcher's thread. From another thread it marshals synchronously with
 * Invoke; on the dispatcher's own thread it calls the action directly.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Zalvetor.Exodus.Utilities.ExtensionMethods
{
    public static class ApplicationExtension
    {
        public static void InvokeIfRequired(this Application application, Action action)
        {
            if (application == null)
            {
                // With no application, the action runs on the calling thread.
                action();
                return;
            }

            InvokeIfRequired(application.Dispatcher, action);
        }

        public static void InvokeIfRequired(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher == null)
            {
                // Unlike a null application, a null dispatcher or thread skips the action
                // entirely.
                return;
            }

            if (dispatcher.Thread == null)
            {
                return;
            }

            if (dispatcher.Thread != Thread.CurrentThread)
            {
                dispatcher.Invoke(action);
                return;
            }
            action();
        }
    }
}
