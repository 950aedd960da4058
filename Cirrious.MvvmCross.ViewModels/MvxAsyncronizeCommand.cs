using System;
using System.Threading;
using System.Threading.Tasks;
using Cirrious.CrossCore.Exceptions;

namespace Cirrious.MvvmCross.ViewModels
{
    public class MvxAsyncronizeCommand
    : MvxCommandBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MvxAsyncronizeCommand"/> class.
        /// </summary>
        public MvxAsyncronizeCommand(Action execute)
            : this (execute, null) { }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MvxAsyncronizeCommand"/> class.
        /// </summary>
        public MvxAsyncronizeCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        #region Overrides

        /// <summary>
        /// Check if the command can be executed
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // No predicate means always runnable.
            if (_canExecute == null)
                return true;

            return _canExecute();
        }

        /// <summary>
        /// Check if the command can be executed
        /// </summary>
        public bool CanExecute()
        {
            return CanExecute(null);
        }

        /// <summary>
        ///     Exclude
        /// </summary>
        public Int64 Exclude
        {
            // Interlocked keeps 64-bit reads and writes whole on 32-bit processes; setting 0 or 1
            // here frees or blocks Execute.
            get { return Interlocked.Read(ref _exclude); }
            set { Interlocked.Exchange(ref _exclude, value); }
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        public void Execute(object parameter)
        {
            //Check this command executing 
            if (Interlocked.CompareExchange(ref _exclude, 1, 0) != 0)
            {
                // A call made while a run is in progress fails here instead of queuing, since the
                // exchange from 0 to 1 succeeds for only one caller. It is thrown before the async
                // part starts, so the caller can catch it.
                throw new MvxException("Command is currently executing another task.");
            }
            Run();

            async void Run()
            {
                try
                {
                    //Execute command action in Threadpool.
                    await Task.Run(() => _execute());
                }
                finally
                {
                    // Kept in finally so a throwing action still clears the flag and later calls can
                    // run.
                    Interlocked.Exchange(ref _exclude, 0);
                }
            }
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        public void Execute()
        {
            Execute(null);
        }

        #endregion
        #region Fields

        private readonly Func<bool> _canExecute;
        private readonly Action _execute;
        private Int64 _exclude;

        #endregion
    }
}
