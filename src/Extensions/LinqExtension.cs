using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Extensions
{
    public static class LinqExtension
    {
        /// <summary>
        /// Метод для вызова асинхронных методов в цикле с ограничением выполняемых операций
        /// </summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> enumerable, Func<T, Task> action, int maxDegreeOfParallelism = 10)
        {
            // Each item waits for a free slot before its task starts, so at most
            // maxDegreeOfParallelism actions run at once and enumeration pauses while all slots
            // are busy.
            using (SemaphoreSlim semaphoreSlim = new SemaphoreSlim(maxDegreeOfParallelism, maxDegreeOfParallelism))
            {
                List<Task> tasksWithThrottler = new List<Task>();

                foreach (T item in enumerable)
                {
                    await semaphoreSlim.WaitAsync();

                    tasksWithThrottler.Add(Task.Run(async () =>
                    {
                        // The continuation runs however the action ends, so the slot is returned
                        // even when the action faults or is cancelled; the fault or cancellation
                        // is then passed on to WhenAll.
                        await action(item).ContinueWith(res =>
                        {
                            semaphoreSlim.Release();
                            res.GetAwaiter().GetResult();
                        });
                    }));
                }

                await Task.WhenAll(tasksWithThrottler.ToArray());
            }
        }
    }
}
