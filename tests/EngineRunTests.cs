/*
 * Runs the whole engine against a company database made by TestHost, pumping messages while it
 * waits for the named FactEngineCompleted event, since ACE facts are read through the calling
 * thread. Each test opens that manual-reset event before the run starts, so the engine's Set lands
 * on an event the test still holds. The tests cover an immediate run, a run started by the open
 * notification after the configured wait, and multi-user runs with the config switch on and off.
 * They also cover a close notification during a run and after a failed one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Intuit.FenriVex.FactsEngine.API;
using Intuit.FenriVex.FactsEngine.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The host's calls from status notification to fact values, against the company database.
    /// </summary>
    public class EngineRunTests
    {
        [Fact]
        public void RunNowEvaluatesSqlAndAceFactsIntoCacheAndFactTable()
        {
            string connectionString = TestHost.CreateCompanyDatabase();
            TestHost.CreateDataFolder(TestHost.Config());
            // The test relies on this variable to supply the ACE value of CompanyCountry, whose
            // CF_FACT row has no query, hence "Canada" below.
            Environment.SetEnvironmentVariable("ACE_CompanyCountry", "Canada");
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();

            // Opened before any notification. A handle opened after the engine's Set and Close
            // could miss the signal.
            using (var engineCompleted = new EventWaitHandle(false, EventResetMode.ManualReset, Engine.EngineCompletedEventName))
            {
                engine.NotifyQBStatus(TestHost.OpenStatus(connectionString));
                engine.RunFactEngineNow();
                // True means the run ended, by any path, within TestHost's limit.
                Assert.True(TestHost.PumpUntilRunEnds(engineCompleted));
            }

            IFactValueProvider provider = engine.GetFactValueProvider();
            Assert.Equal("4", provider.GetFactValue("PreferenceCount"));
            // The lowercase key gives the same value, so lookups ignore case.
            Assert.Equal("4", provider.GetFactValue("preferencecount"));
            Assert.Equal("Canada", provider.GetFactValue("CompanyCountry"));
            // An unknown key gives an empty string, not null.
            Assert.Equal(string.Empty, provider.GetFactValue("NoSuchFact"));
            // The values must also be written back to CF_FACT, not only to the cache.
            Assert.Equal("Canada", TestHost.Query(connectionString, "SELECT FACT_VALUE FROM CF_FACT WHERE FACT_KEY = 'CompanyCountry'"));
            Assert.Equal("4", TestHost.Query(connectionString, "SELECT FACT_VALUE FROM CF_FACT WHERE FACT_KEY = 'PreferenceCount'"));
        }

        [Fact]
        public void OpenNotificationReadsCompanyGuidAndRunsAfterWaitTime()
        {
            string connectionString = TestHost.CreateCompanyDatabase();
            string messagesFolder = TestHost.CreateDataFolder(TestHost.Config(waitSeconds: 1));
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();

            using (var engineCompleted = new EventWaitHandle(false, EventResetMode.ManualReset, Engine.EngineCompletedEventName))
            {
                Stopwatch sinceOpen = Stopwatch.StartNew();
                // No RunFactEngineNow here: the open notification alone must start the run once
                // WaitTimeAfterFileOpen has passed.
                engine.NotifyQBStatus(TestHost.OpenStatus(connectionString));
                Assert.True(TestHost.PumpUntilRunEnds(engineCompleted));
                // At least the one second set by waitSeconds must pass between the notification
                // and the run's end.
                Assert.True(sinceOpen.Elapsed >= TimeSpan.FromSeconds(1));
            }

            // The cache file is named after the company GUID read from the preferences, as in
            // {CompanyGUID}.xml.
            Assert.True(File.Exists(Path.Combine(messagesFolder, TestHost.CompanyGUID + ".xml")));
        }

        [Fact]
        public void MultiUserRunStampsLastUploadedTime()
        {
            string connectionString = TestHost.CreateCompanyDatabase();
            // Multi-user support is on in both the config here and the status below, which is the
            // case where the engine runs.
            TestHost.CreateDataFolder(TestHost.Config(multiUserOn: true));
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();

            using (var engineCompleted = new EventWaitHandle(false, EventResetMode.ManualReset, Engine.EngineCompletedEventName))
            {
                engine.NotifyQBStatus(TestHost.OpenStatus(connectionString, multiUser: true));
                engine.RunFactEngineNow();
                Assert.True(TestHost.PumpUntilRunEnds(engineCompleted));
            }

            // The multi-user update must leave a non-empty value in this preference row, which
            // shows that the last-upload stamp was written.
            Assert.NotEqual(string.Empty, TestHost.Query(connectionString, "SELECT PREFERENCE_VALUE FROM CF_PREF_ATTRIBUTE_VALUE WHERE PREFERENCE_ID = 4"));
            Assert.Equal("4", engine.GetFactValueProvider().GetFactValue("PreferenceCount"));
        }

        [Fact]
        public void MultiUserModeWithoutConfigSwitchDoesNotRun()
        {
            string connectionString = TestHost.CreateCompanyDatabase();
            // The config switch is off while the status below reports multi-user mode.
            string messagesFolder = TestHost.CreateDataFolder(TestHost.Config(multiUserOn: false));
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();

            engine.NotifyQBStatus(TestHost.OpenStatus(connectionString, multiUser: true));
            engine.RunFactEngineNow();
            // Pumps on an event that is never set, so this waits the full two seconds to let any
            // run finish.
            TestHost.Pump(new ManualResetEvent(false), TimeSpan.FromSeconds(2));

            // No cache file and no value written back to CF_FACT show that no run took place.
            Assert.False(File.Exists(Path.Combine(messagesFolder, TestHost.CompanyGUID + ".xml")));
            Assert.Equal(string.Empty, TestHost.Query(connectionString, "SELECT FACT_VALUE FROM CF_FACT WHERE FACT_KEY = 'PreferenceCount'"));
        }

        [Fact]
        public void CloseNotificationAbortsRunningEngine()
        {
            string connectionString = TestHost.CreateCompanyDatabase();
            // Makes the SQL fact's query sleep for 60 seconds, far longer than the test waits.
            TestHost.Execute(connectionString, "UPDATE CF_FACT SET FACT_QUERY = 'SELECT SLEEP(60)' WHERE FACT_KEY = 'PreferenceCount'");
            TestHost.CreateDataFolder(TestHost.Config());
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();
            var status = TestHost.OpenStatus(connectionString);

            using (var engineCompleted = new EventWaitHandle(false, EventResetMode.ManualReset, Engine.EngineCompletedEventName))
            {
                Stopwatch sinceRun = Stopwatch.StartNew();
                engine.NotifyQBStatus(status);
                engine.RunFactEngineNow();
                // False: after three seconds the run is still inside that query.
                Assert.False(TestHost.Pump(engineCompleted, TimeSpan.FromSeconds(3)));

                // The same dictionary, now with CFOpen false, reports the file closed. This must
                // abort the running engine.
                status["CFOpen"] = "false";
                engine.NotifyQBStatus(status);

                // The event must already be set when NotifyQBStatus returns, so the abort ends the
                // run before the call comes back.
                Assert.True(engineCompleted.WaitOne(0));
                // Well under the 60-second query, so the query was cut short rather than waited
                // out.
                Assert.True(sinceRun.Elapsed < TimeSpan.FromSeconds(15));
                TestHost.PumpUntilRunEnds(engineCompleted);
            }
        }

        [Fact]
        public void CloseAfterFailedRunFindsNoEngineToAbort()
        {
            string connectionString = TestHost.CreateCompanyDatabase();
            // Without CF_FACT the facts query fails, yet the run still ends and sets the event
            // from Run's finally block.
            TestHost.Execute(connectionString, "DROP TABLE CF_FACT");
            TestHost.CreateDataFolder(TestHost.Config());
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();
            var status = TestHost.OpenStatus(connectionString);

            using (var engineCompleted = new EventWaitHandle(false, EventResetMode.ManualReset, Engine.EngineCompletedEventName))
            {
                engine.NotifyQBStatus(status);
                engine.RunFactEngineNow();
                Assert.True(TestHost.PumpUntilRunEnds(engineCompleted));
            }

            // Standard error is captured because the trace lines are written there. The original
            // writer is put back in finally.
            TextWriter standardError = Console.Error;
            StringWriter trace = new StringWriter();
            Console.SetError(trace);
            try
            {
                status["CFOpen"] = "false";
                engine.NotifyQBStatus(status);
                DateTime end = DateTime.Now.AddSeconds(10);
                // Polls for up to ten seconds until the scheduler thread reports that it ended.
                while (!trace.ToString().Contains("scheduler thread ended") && DateTime.Now < end)
                {
                    Thread.Sleep(50);
                }
            }
            finally
            {
                Console.SetError(standardError);
            }
            // The close must still reach the scheduler action, and log no error although the
            // failed run left nothing to abort.
            Assert.Contains("Invoking scheduler action", trace.ToString());
            Assert.DoesNotContain("Error:", trace.ToString());
        }
    }
}
