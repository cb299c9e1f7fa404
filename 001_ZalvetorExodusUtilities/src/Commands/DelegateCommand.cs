/*
 * Wraps an action and an optional predicate as an ICommand. A busy flag makes CanExecute return
 * false. Unless concurrency is allowed, a non-blocking gate drops overlapping Execute calls. Each
 * change to the busy flag raises CanExecuteChanged through the synchronization context resolved
 * from the shared Unity container.
 */
using System;
using System.Threading;
using System.Windows.Input;
using Zalvetor.Exodus.Infrastructure.Synchronization;
using Unity;

namespace Zalvetor.Exodus.Utilities.Commands
{
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _action;
        private readonly Func<T, bool> _canExecute;
        /// <summary>
        /// Held as a long, 0 or 1, so it can be read and written atomically with Interlocked.
        /// </summary>
        private long _isBusy;
        private AutoResetEvent _locker;

        /// <summary>
        /// Allows or Disallows concurrency as a general implementation for all commands.
        /// </summary>
        // ReSharper disable once AutoPropertyCanBeMadeGetOnly.Global
        public bool AllowConcurrency { get; set; }

        public DelegateCommand(Action<T> action, Func<T, bool> canExecute = null)
        {
            _action = action;
            _canExecute = canExecute;
            IsBusy = false;
            // Starts signaled, so the first Execute gets through. Each successful WaitOne resets
            // the gate until the finally block sets it again.
            _locker = new AutoResetEvent(true);
        }

        public bool CanExecute(object parameter)
        {
            // For a value-type T, a null parameter returns false before the cast, because unboxing
            // null to a value type would throw.
            return (!IsBusy) && (_canExecute == null || ((typeof(T).IsClass || parameter != null) && _canExecute((T)parameter)));
        }

        public virtual void Execute(object parameter)
        {
            var lockTaken = true;

            if (!AllowConcurrency)
            {
                // Zero timeout: if another call holds the gate, this call returns at once without
                // running the action.
                lockTaken = _locker.WaitOne(0);
            }

            if (lockTaken)
            {
                try
                {
                    _action((T)parameter);
                }
                finally
                {
                    if (!AllowConcurrency)
                    {
                        _locker.Set();
                    }
                }
            }
        }

        protected bool IsBusy
        {
            get
            {
                return Interlocked.Read(ref _isBusy) == 1;
            }

            set
            {
                Interlocked.Exchange(ref _isBusy, (value ? 1u : 0u));

                // And in any case - raise changed event.
                RaiseCanExecuteChanged();
            }
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;

            if (handler != null)
            {
                // The handler is copied first, then called later through BeginInvoke on the
                // synchronization context.
                Unity.Instance.Resolve<ISynchronizationContext>().BeginInvoke(() => handler(this, EventArgs.Empty));
            }
        }
    }

    public class DelegateCommand : DelegateCommand<object>
    {
        /// <summary>
        /// Non-generic form: the parameter is ignored and both delegates are wrapped to accept an
        /// object.
        /// </summary>
        public DelegateCommand(Action action, Func<bool> canExecute = null) : base(c => action(), canExecute == null ? (Func<object, bool>)null : c => canExecute())
        {
        }
    }
}
