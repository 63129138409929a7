/*
 * Runs an async operation under a timeout that counts only waiting time not lost to stalls, such
 * as a paused process. It waits in ticks; a tick whose measured wait takes at least twice its
 * length is treated as stalled and credited as one tick. The timeout fires once credited time
 * reaches the budget on a non-stalled tick, or once real elapsed time reaches a ceiling of fifteen
 * times the budget. On timeout it cancels the token handed to the operation and throws
 * TimeoutException. Clock and delay can be injected in place of a stopwatch and Task.Delay.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data
{
    public static class StallTolerantTimeout
    {
        public static readonly TimeSpan DefaultTick = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// A 2 s budget gives a 30 s wall ceiling.
        /// </summary>
        public static TimeSpan WallCeiling(TimeSpan budget)
        {
            return TimeSpan.FromTicks(budget.Ticks * 15L);
        }

        public static async Task<T> RunAsync<T>(
            Func<CancellationToken, Task<T>> operation,
            TimeSpan budget,
            TimeSpan? tick = null,
            Func<TimeSpan> clock = null,
            Func<TimeSpan, Task> delay = null)
        {
            TimeSpan step = tick ?? DefaultTick;
            if (clock == null)
            {
                var stopwatch = Stopwatch.StartNew();
                clock = () => stopwatch.Elapsed;
            }
            if (delay == null)
                delay = d => Task.Delay(d);

            using (var cts = new CancellationTokenSource())
            {
                // The operation starts before the start time is read, so time spent in its
                // synchronous part counts toward neither limit.
                Task<T> task = operation(cts.Token);
                TimeSpan start = clock();
                TimeSpan credited = TimeSpan.Zero;
                TimeSpan ceiling = WallCeiling(budget);

                while (!task.IsCompleted)
                {
                    TimeSpan before = clock();
                    Task wait = delay(step);
                    if (await Task.WhenAny(task, wait) == task)
                        break;

                    TimeSpan elapsed = clock() - before;
                    // With 250 ms ticks, a tick measured at 600 ms is stalled and credited 250 ms;
                    // one measured at 300 ms is credited 300 ms.
                    bool stalled = elapsed >= step + step;
                    credited += stalled ? step : elapsed;

                    // A stalled tick never ends the wait on budget alone; only a following normal
                    // tick can, while the wall ceiling applies either way.
                    if ((credited >= budget && !stalled) || clock() - start >= ceiling)
                    {
                        // If the operation finished during the last tick, its result is returned
                        // instead of a timeout.
                        if (task.IsCompleted)
                            break;
                        cts.Cancel();
                        throw new TimeoutException($"no answer within {budget.TotalMilliseconds:0} ms of un-stalled waiting ({(clock() - start).TotalMilliseconds:0} ms wall)");
                    }
                }

                // Awaiting the task passes on its result or its own exception.
                return await task;
            }
        }
    }
}
