/*
 * Checks when commands run: delegate commands skip Execute when their predicate refuses, and async
 * commands refuse a second start while busy, offer cancelling only while busy, raise
 * CanExecuteChanged on start and end, and are free again after a cancelled or failing run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Core.MVVM.Commands;
using Xunit;

namespace Launcher.Tests
{
    public class CommandTests
    {
        [Fact]
        public void DelegateCommandRunsOnlyWhenAllowed()
        {
            bool allowed = false;
            int runs = 0;
            ICommand command = new DelegateCommand(() => runs++, () => allowed);
            // Refused while allowed is false, so the count of 1 comes only from the second
            // Execute.
            command.Execute(null);
            allowed = true;
            Assert.True(command.CanExecute(null));
            command.Execute(null);
            Assert.Equal(1, runs);

            string got = null;
            ICommand typed = new DelegateCommand<string>(p => got = p, p => p != "no");
            Assert.False(typed.CanExecute("no"));
            // Also refused by the predicate, so got is set only by the "yes" call.
            typed.Execute("no");
            typed.Execute("yes");
            Assert.Equal("yes", got);
        }

        [Fact]
        public async Task AsyncCommandIsBusyWhileRunningAndCanBeCancelled()
        {
            // Completed inside the body, so the busy state is checked only once the run has begun.
            var started = new TaskCompletionSource<bool>();
            int runs = 0, changes = 0;
            bool cancelled = false;
            var command = new AsyncDelegateCommand(async token =>
            {
                runs++;
                started.SetResult(true);
                try
                {
                    // The long delay keeps the command busy until it is cancelled, and catching
                    // the cancellation lets the run end normally.
                    await Task.Delay(10000, token);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                }
            });
            command.CanExecuteChanged += (s, e) => changes++;
            Assert.False(command.CancelCommand.CanExecute());

            var run = command.ExecuteAsync();
            await started.Task;
            Assert.True(command.IsExecuting);
            Assert.False(command.CanExecute());
            Assert.True(command.CancelCommand.CanExecute());
            // A second start while busy must return without running the body; awaiting the first
            // run here would wait out the delay uncancelled.
            await command.ExecuteAsync();
            Assert.Equal(1, runs);

            command.CancelCommand.Execute();
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            Assert.True(cancelled);
            Assert.False(command.IsExecuting);
            Assert.True(command.CanExecute());
            // One change when the run started and one when it ended.
            Assert.Equal(2, changes);
        }

        [Fact]
        public async Task AsyncCommandIsFreeAgainAfterAFailure()
        {
            string got = null;
            var command = new AsyncDelegateCommand<string>(p => { got = p; throw new InvalidOperationException(); }, p => p != null);
            Assert.False(command.CanExecute(null));

            await Assert.ThrowsAsync<InvalidOperationException>(() => command.ExecuteAsync("x"));

            Assert.Equal("x", got);
            Assert.False(command.IsExecuting);
            Assert.True(command.CanExecute("y"));
        }
    }
}
