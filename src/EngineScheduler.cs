/*
 * Turns requests to start or cancel a fact engine run into one-shot RunEngine or CancelEngineRun
 * events, raised from a background STA thread. ScheduleStart and CancelSchedule update
 * nextCheckTime and cancelSchedule under lock(this), signal scheduleChangedEvent and start the
 * thread if none is running. The thread waits until nextCheckTime or until the schedule changes.
 * It then decides under the same lock whether to cancel, run or keep waiting. After raising an
 * event it exits, and the next call starts a fresh thread.
 */
using System;
using System.Globalization;
using System.Threading;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public class EngineScheduler
    {
        private static readonly string DateTimeFormat = "dd-MM-yyyy HH:mm:ss.fff";

        DateTime nextCheckTime;
        /// <summary>
        /// Checked before the time test, so a pending cancel wins over a due run. ScheduleStart
        /// clears it, so a start that arrives before the thread reacts replaces the cancel.
        /// </summary>
        bool cancelSchedule;
        EventWaitHandle scheduleChangedEvent;
        /// <summary>
        /// Signalled while a scheduler thread exists. The thread resets it under the lock when it
        /// decides to stop, which lets the next schedule call start a new thread.
        /// </summary>
        EventWaitHandle schedulerThreadRunning;
        ILogger logger;

        public event EventHandler RunEngine;
        public event EventHandler CancelEngineRun;

        public EngineScheduler()
        {
            nextCheckTime = DateTime.MaxValue;
            scheduleChangedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            schedulerThreadRunning = new EventWaitHandle(false, EventResetMode.ManualReset);
            cancelSchedule = false;
            logger = new WrapperToQBLogger();
        }

        public void ScheduleStart(TimeSpan delayTime)
        {
            lock (this)
            {
                cancelSchedule = false;
                // For example, a call at 10:00:00 with 30 seconds makes the run due after
                // 10:00:30. A second call at 10:00:10 wakes the waiting thread, which recomputes
                // its wait and moves the run to after 10:00:40.
                nextCheckTime = GetCurrentTime() + delayTime;
                scheduleChangedEvent.Set();
                StartSchedulerThread();
            }
            LogDebug("Scheduled fact engine start:{0}", nextCheckTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
        }

        public void CancelSchedule()
        {
            lock (this)
            {
                cancelSchedule = true;
                nextCheckTime = GetCurrentTime();
                scheduleChangedEvent.Set();
                StartSchedulerThread();
            }
            LogDebug("Cancelled fact engine start:{0}", nextCheckTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
        }

        private void StartSchedulerThread()
        {
            // A zero timeout tests the handle without blocking. Callers hold the lock, so the new
            // thread's HandleSchedulerEvents cannot reset the handle before the Set below marks it
            // running.
            if (schedulerThreadRunning.WaitOne(0, false))
            {
                // Thread already running
                return;
            }

            Thread schedulerThread = new Thread(() => ScheduleThreadProc()) { IsBackground = true };
            schedulerThread.SetApartmentState(ApartmentState.STA);
            schedulerThread.Start();

            schedulerThreadRunning.Set();
        }

        private void ScheduleThreadProc()
        {
            LogDebug("Fact Engine scheduler thread started");
            bool continueWait = true;
            try
            {
                while (continueWait)
                {
                    // Reset before nextCheckTime is read, so a change made after this point leaves
                    // the handle signalled and ends the wait early instead of being missed.
                    scheduleChangedEvent.Reset();
                    TimeSpan waitTime = GetWaitTimeUntilNextRun();
                    scheduleChangedEvent.WaitOne(waitTime);
                    HandleSchedulerEvents(out continueWait);
                }
            }
            catch (Exception ex)
            {
                LogWarning(ex);
            }
            LogDebug("Fact Engine scheduler thread ended");
        }

        private void HandleSchedulerEvents(out bool continueWait)
        {
            continueWait = true;
            Action action = null;

            lock (this)
            {
                try
                {
                    if (cancelSchedule)
                    {
                        action = OnCancelEngineRun;
                        continueWait = false;
                        LogDebug("Scheduler action set to CancelEngineRun");
                    }
                    else if (IsTimeToRunEngine())
                    {
                        action = OnRunEngineEvent;
                        continueWait = false;
                        LogDebug("Scheduler action set to RunEngine");
                    }
                }
                finally
                {
                    if (!continueWait)
                    {
                        schedulerThreadRunning.Reset();
                    }
                }
            }

            // The chosen action runs after the lock is released, so callers of ScheduleStart and
            // CancelSchedule are not blocked while the event handlers run.
            if (action != null)
            {
                LogDebug("Invoking scheduler action");
                action();
            }
        }

        private TimeSpan GetWaitTimeUntilNextRun()
        {
            TimeSpan waitTimeUntilNextRun = TimeSpan.Zero;

            DateTime currentTime = GetCurrentTime();
            if (nextCheckTime > currentTime)
            {
                waitTimeUntilNextRun = nextCheckTime - currentTime;
            }
            LogDebug("Wait time until next run:{0}ms", waitTimeUntilNextRun.TotalMilliseconds);
            return waitTimeUntilNextRun;
        }

        private bool IsTimeToRunEngine()
        {
            // The test is strictly greater. If the clock reads exactly nextCheckTime on waking,
            // the loop goes round again with a zero wait until the time has passed.
            return (GetCurrentTime() > nextCheckTime);
        }

        private void OnRunEngineEvent()
        {
            if (RunEngine != null)
            {
                RunEngine(this, EventArgs.Empty);
            }
        }

        private void OnCancelEngineRun()
        {
            if (CancelEngineRun != null)
            {
                CancelEngineRun(this, EventArgs.Empty);
            }
        }

        private static DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }   
        
        private void LogWarning(Exception ex)
        {
            try
            {
                logger.LogWarning("EngineScheduler", "An error occurred in the scheduler thread; Error:{0}", ex.ToString());
            }
            catch (Exception)
            { 
            }
        }

        /// <summary>
        /// Any exception from the logger is swallowed, so logging cannot interrupt scheduling.
        /// </summary>
        public void LogDebug(string message, params object[] args)
        {
            try
            {
                logger.LogInfo("EngineScheduler", message, args);
            }
            catch (Exception)
            { 
            }
        }
    }
}
