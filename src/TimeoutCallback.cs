/*
 * Runs a background STA thread that, once started, waits up to a given timeout for a stop signal.
 * If no signal arrives, it logs a warning and invokes a caller-supplied callback. Three
 * manual-reset events coordinate it: startEvent arms monitoring, stopMonitoringEvent ends a wait
 * early, and Shutdown sets both so the thread wakes and exits. Init must run before any other
 * method, since it creates the events and the thread.
 */
using System;
using System.Threading;

using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public class TimeoutCallback
    {
        private const int MonitorPollingInterval = 5000;

        private const string NameOfClass = "TimeoutCallback";

        private TimeSpan timeout;

        private Action timeoutCallback;

        private Thread monitoringThread;

        private EventWaitHandle stopMonitoringEvent;
        private EventWaitHandle startEvent;
        private EventWaitHandle shutdownEvent;

        private bool shutdown;

        private string loggingContext;

        public TimeoutCallback()
        {
            shutdown = false;
            loggingContext = string.Empty;
        }

        public void Init()
        {
            startEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            stopMonitoringEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
          
           shutdown = false;
           monitoringThread = new Thread(() => MonitorProc());
           monitoringThread.SetApartmentState(ApartmentState.STA);
           monitoringThread.IsBackground = true;
           monitoringThread.Start();
        }

        public void Shutdown()
        {
            // The flag is set before the events so the woken thread sees it at its next loop check
            // and exits.
            shutdown = true;
            startEvent.Set();
            stopMonitoringEvent.Set();
        }
        public void StartEvaluationTimeMonitor(TimeSpan timeout, Action timeoutCallback, string loggingContext)
        {
            this.timeout = timeout;
            this.timeoutCallback = timeoutCallback;
            this.loggingContext = loggingContext;
            // Reset before arming so that a stop signalled for an earlier operation does not end
            // this wait at once.
            stopMonitoringEvent.Reset();
            startEvent.Set();
        }

        public void StopEvaluationTimeMonitor()
        {
            startEvent.Reset();
            stopMonitoringEvent.Set();
        }

        private void MonitorProc()
        {
            while (true)
            {
                if(IsShutdown())
                {
                    break;
                }

                // IsStarted blocks for up to 5 seconds, so an idle loop polls the shutdown flag at
                // that interval.
                if (IsStarted())
                {
                    // While started and not stopped, the callback fires again after each further
                    // timeout; with a 30-second timeout, for example, it fires every 30 seconds.
                    if (IsTimedOut())
                    {
                        OnTimeout();
                    }
                }
            }
        }
        private bool IsTimedOut()
        {
            return !stopMonitoringEvent.WaitOne(timeout);
        }

        private bool IsShutdown()
        {
            return shutdown;
        }

        private bool IsStarted()
        {
            return startEvent.WaitOne(MonitorPollingInterval);
        }

        private void OnTimeout()
        {
            LogTimeout();

            this.timeoutCallback();
        }

        private void LogTimeout()
        {
            try
            {
                WrapperToQBLogger logger = new WrapperToQBLogger();

                logger.LogWarning(NameOfClass, "FactEngine: A timeout occurred during an operation; Context:{0}", loggingContext);
            }
            catch(Exception)
            {
                // Ignore any exceptions
            }
        }
    }
}
