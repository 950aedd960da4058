/*
 * Checks MvxAsyncronizeCommand's contract. The action runs off the calling thread, and a second
 * Execute while one run is active throws MvxException. CanExecute follows the optional predicate,
 * a nonzero Exclude blocks Execute, and an action that throws still leaves Exclude at 0. Each test
 * installs CatchingContext around Execute so exceptions from the background run can be asserted.
 */
using System;
using System.Threading;
using Cirrious.CrossCore.Exceptions;
using Cirrious.MvvmCross.ViewModels;
using Xunit;

namespace Cirrious.MvvmCross.ViewModels.Tests
{
    public class MvxAsyncronizeCommandTests
    {
        /// <summary>
        /// Runs posted callbacks inline and keeps what they throw, so the action's exceptions, which
        /// Execute's async void run posts to the context, can be seen.
        /// </summary>
        private class CatchingContext : SynchronizationContext
        {
            public Exception Caught;

            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); }
                catch (Exception e) { this.Caught = e; }
            }
        }

        /// <summary>
        /// Installs the context only for the Execute call and restores the previous one in finally,
        /// so a synchronous MvxException still leaves the thread's context as it was.
        /// </summary>
        private static CatchingContext Execute(MvxAsyncronizeCommand command)
        {
            var context = new CatchingContext();
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try { command.Execute(); }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
            return context;
        }

        private static void WaitFree(MvxAsyncronizeCommand command)
        {
            // Fails the test after 5 seconds instead of hanging if the command never clears
            // Exclude.
            Assert.True(SpinWait.SpinUntil(() => command.Exclude == 0, 5000));
        }

        [Fact]
        public void ExecuteRunsOnThePoolAndRefusesASecondRunWhileBusy()
        {
            var release = new ManualResetEventSlim();
            var ranOn = -1;
            var command = new MvxAsyncronizeCommand(() => { ranOn = Environment.CurrentManagedThreadId; release.Wait(); });

            Assert.Null(Execute(command).Caught);
            // release is not yet set, so the first action is still blocked and the command busy.
            // The refusal is only recorded here, and the assertions wait until release.Set and
            // WaitFree have let the pool thread finish.
            var refused = Record.Exception(() => Execute(command));
            release.Set();
            WaitFree(command);

            Assert.IsType<MvxException>(refused);
            Assert.Equal("Command is currently executing another task.", refused.Message);
            Assert.NotEqual(Environment.CurrentManagedThreadId, ranOn);
        }

        [Fact]
        public void CanExecuteFollowsThePredicateAndExcludeBlocksUntilCleared()
        {
            var allowed = false;
            var runs = 0;
            var command = new MvxAsyncronizeCommand(() => Interlocked.Increment(ref runs), () => allowed);
            Assert.True(new MvxAsyncronizeCommand(() => { }).CanExecute());
            Assert.False(command.CanExecute(null));
            allowed = true;
            Assert.True(command.CanExecute());

            // Setting Exclude by hand marks the command busy. The refused run never reaches the
            // action, which is why runs ends at 1.
            command.Exclude = 1;
            Assert.Throws<MvxException>(() => Execute(command));
            command.Exclude = 0;
            Assert.Null(Execute(command).Caught);
            WaitFree(command);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void AThrowingActionStillFreesTheCommand()
        {
            var command = new MvxAsyncronizeCommand(() => { throw new InvalidOperationException("action"); });
            // The second run fails with the action's exception, not MvxException: the first freed it.
            for (var run = 0; run < 2; run++)
            {
                var context = Execute(command);
                // Post may run on another thread, so the loop waits for Caught to be set rather
                // than reading it at once.
                Assert.True(SpinWait.SpinUntil(() => context.Caught != null, 5000));
                Assert.IsType<InvalidOperationException>(context.Caught);
            }
            Assert.Equal(0, command.Exclude);
        }
    }
}
