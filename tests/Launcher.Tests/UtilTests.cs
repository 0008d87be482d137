/*
 * Tests the launcher's internal FormatUtils through reflection, the command-line history of
 * ProductData, and the concurrency limit and error handling of ForEachAsync. The culture is fixed
 * before each formatting call so the expected strings do not depend on the machine.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Extensions;
using Xunit;

namespace Launcher.Tests
{
    public class UtilTests
    {
        // FormatUtils is internal to the launcher.
        static string Call(string method, object arg)
        {
            // Both cultures are set to invariant so decimal separators and text match the expected
            // strings, for example "1.5 KB".
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            // The type is looked up by name in the assembly that defines Settings and invoked as a
            // static method with no target.
            return (string)typeof(Settings).Assembly.GetType("Launcher.FormatUtils").GetMethod(method).Invoke(null, new[] { arg });
        }

        [Theory]
        [InlineData(0L, "-")]
        [InlineData(512L, "512 B")]
        [InlineData(1536L, "1.5 KB")]
        [InlineData(1572864L + 1023, "1.5MB")]
        [InlineData(5368709120L, "5 GB")]
        public void FileSizeToString(long size, string expected)
        {
            Assert.Equal(expected, Call("FileSizeToString", size));
        }

        [Theory]
        [InlineData(60, "less than a minute")]
        [InlineData(300, "a few minutes")]
        [InlineData(1800, "30 min")]
        [InlineData(5400, "1 h 30 min")]
        [InlineData(10800, "a few hours")]
        public void RemainingTimeToString(int seconds, string expected)
        {
            Assert.Equal(expected, Call("RemainingTimeToString", TimeSpan.FromSeconds(seconds)));
        }

        [Fact]
        public void GameCommandLineHistoryKeepsTenDistinctEntriesNewestFirst()
        {
            var data = new ProductData();
            for (int i = 0; i < 12; i++)
                data.NewCommandLineArgs = "-arg" + i;
            // Twelve distinct entries keep only the ten newest, -arg11 down to -arg2. Repeating
            // -arg5 makes it the current argument line but neither duplicates it nor moves it
            // within the history.
            data.NewCommandLineArgs = "-arg5";

            Assert.Equal("-arg5", data.CommandLineArgs);
            Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(i => "-arg" + i), data.CommandLineArgsHistory);
        }

        [Fact]
        public async Task ForEachAsyncRunsEveryItemWithinTheLimitEvenWhenSomeFail()
        {
            // The peak is updated under a lock because several item bodies run at once.
            int running = 0, peak = 0, done = 0;
            var run = Enumerable.Range(0, 20).ForEachAsync(async i =>
            {
                var now = Interlocked.Increment(ref running);
                lock (this)
                    peak = Math.Max(peak, now);
                await Task.Delay(20);
                Interlocked.Decrement(ref running);
                Interlocked.Increment(ref done);
                if (i % 2 == 0)
                    throw new InvalidOperationException();
            }, 3);

            // Waiting at most ten seconds makes a hang fail the test instead of blocking it.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
            // The even items throw, yet all twenty must run to the end. The failure surfaces only
            // from the returned task, and the peak of 3 equals the limit passed in.
            await Assert.ThrowsAsync<InvalidOperationException>(() => run);
            Assert.Equal(20, done);
            Assert.Equal(3, peak);
        }
    }
}
