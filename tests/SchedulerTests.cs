/*
 * Checks that EngineScheduler raises RunEngine once, no sooner than the delay given to
 * ScheduleStart. It also checks that a CancelSchedule call made before the delay raises
 * CancelEngineRun instead of RunEngine.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Intuit.FenriVex.FactsEngine.Helpers;
using Xunit;

namespace Tests
{
    public class SchedulerTests
    {
        [Fact]
        public void ScheduledStartRaisesRunOnceAfterDelay()
        {
            EngineScheduler scheduler = new EngineScheduler();
            int runs = 0;
            var ran = new ManualResetEvent(false);
            // Interlocked keeps the count exact if the event is raised on another thread.
            scheduler.RunEngine += (sender, e) => { Interlocked.Increment(ref runs); ran.Set(); };

            Stopwatch sinceSchedule = Stopwatch.StartNew();
            scheduler.ScheduleStart(TimeSpan.FromMilliseconds(300));

            Assert.True(ran.WaitOne(TimeSpan.FromSeconds(5)));
            Assert.True(sinceSchedule.Elapsed >= TimeSpan.FromMilliseconds(300));
            // Waiting another 500 ms shows that the run does not repeat.
            Thread.Sleep(500);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void CancelRaisesCancelInsteadOfRun()
        {
            EngineScheduler scheduler = new EngineScheduler();
            bool ran = false;
            var cancelled = new ManualResetEvent(false);
            scheduler.RunEngine += (sender, e) => ran = true;
            scheduler.CancelEngineRun += (sender, e) => cancelled.Set();

            scheduler.ScheduleStart(TimeSpan.FromMilliseconds(300));
            scheduler.CancelSchedule();

            Assert.True(cancelled.WaitOne(TimeSpan.FromSeconds(5)));
            // Sleeping past the 300 ms delay confirms that no run follows the cancel.
            Thread.Sleep(500);
            Assert.False(ran);
        }
    }
}
