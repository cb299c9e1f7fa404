/*
 * Runs the wrapped delegate on a background task and marks the command busy until it returns.
 * Failures go to the caller's error handler on the synchronization context, or to the log if there
 * is no handler.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Unity;

namespace Zalvetor.Exodus.Utilities.Commands
{
    public class AsyncDelegateCommand<T> : DelegateCommand<T>
    {
        private readonly Action<Exception> _onError;
        protected readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public AsyncDelegateCommand(Action<T> action, Func<T, bool> canExecute = null, Action<Exception> onError = null) : base(action, canExecute)
        {
            _onError = onError;
        }

        public override void Execute(object parameter)
        {
            // Set before the task starts, so CanExecute already reports false while the task waits
            // to run.
            IsBusy = true;

            Task task = new Task(p =>
            {
                try
                {
                    base.Execute(p);
                }
                finally
                {
                    // Cleared in finally, so the command becomes executable again even when the
                    // delegate throws.
                    IsBusy = false;
                }
            }, parameter);

            // Runs only on fault, so t.Exception is never null here. Flatten unwraps nested
            // aggregate exceptions.
            task.ContinueWith(t =>
            {
                var exception = t.Exception.Flatten();

                if (_onError != null)
                {
                    Unity
                        .Instance
                        .Resolve<Exodus.Infrastructure.Synchronization.ISynchronizationContext>()
                        .BeginInvoke(() => _onError(exception));
                    return;
                }

                Log.Error("Failed to execute AsyncDelegateCommand", exception);
            }, TaskContinuationOptions.OnlyOnFaulted);

            task.Start();
        }
    }

    public class AsyncDelegateCommand : AsyncDelegateCommand<object>
    {
        /// <summary>
        /// Parameterless form. It passes no error handler, so failures are always logged.
        /// </summary>
        public AsyncDelegateCommand(Action action, Func<bool> canExecute = null) : base(c => action(), canExecute == null ? (Func<object, bool>)null : c => canExecute())
        {
        }
    }
}
