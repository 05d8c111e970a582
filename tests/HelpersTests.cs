/*
 * Checks the helpers an engine run depends on. MUQuery takes its timeout and read and update
 * queries from an encrypted file, falling back to built-in defaults when the file is missing or
 * cannot be decrypted. TimeoutCallback calls back only if a started monitor is not stopped before
 * its deadline. MainThreadContextWrapper answers ACE variable lookups from other threads on the
 * thread that created it, which must pump messages. WrapperToQBLogger writes level, source and
 * message to standard error.
 */
using System;
using System.IO;
using System.Threading;
using Intuit.FenriVex.FactsEngine.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The helpers the engine run rests on: its multi-user queries, its timeout monitor, the main
    /// thread context for ACE variables and the logger.
    /// </summary>
    public class HelpersTests
    {
        [Fact]
        public void MUQueryComesFromEncryptedFileElseDefaults()
        {
            string messagesFolder = TestHost.CreateDataFolder(null);
            string queryFile = Path.Combine(messagesFolder, "FactEngineMUQuery.xml");

            // No file exists yet, so the constructor falls back to a 15-second timeout and queries
            // on FACTSLASTUPLOADEDTIME.
            MUQuery defaults = new MUQuery(queryFile);
            Assert.Equal(15, defaults.GetQueryTimeout());
            Assert.Contains("FACTSLASTUPLOADEDTIME", defaults.GetMUDBReadQuery());
            Assert.Contains("FACTSLASTUPLOADEDTIME", defaults.GetMUDBUpdateQuery());

            TestHost.WriteEncrypted(queryFile,
                "<FactsEngineMUSupport><FactsEngineMUDBSupport QueryTimeoutInSeconds=\"7\">" +
                "<FactsEngineMUQuery><Action>ReadLastUpdatedTimestamp</Action><Query>SELECT 1</Query></FactsEngineMUQuery>" +
                "<FactsEngineMUQuery><Action>UpdateLastUpdatedTimestamp</Action><Query>UPDATE T SET V = ?</Query></FactsEngineMUQuery>" +
                "</FactsEngineMUDBSupport></FactsEngineMUSupport>");
            // The timeout comes from the QueryTimeoutInSeconds attribute, and each query is
            // matched by its Action element.
            MUQuery fromFile = new MUQuery(queryFile);
            Assert.Equal(7, fromFile.GetQueryTimeout());
            Assert.Equal("SELECT 1", fromFile.GetMUDBReadQuery());
            Assert.Equal("UPDATE T SET V = ?", fromFile.GetMUDBUpdateQuery());

            // Plain text in place of encrypted bytes makes decryption fail, which must give the
            // same defaults as a missing file.
            File.WriteAllText(queryFile, "<FactsEngineMUSupport>not encrypted</FactsEngineMUSupport>");
            MUQuery undecryptable = new MUQuery(queryFile);
            Assert.Equal(15, undecryptable.GetQueryTimeout());
            Assert.Equal(defaults.GetMUDBUpdateQuery(), undecryptable.GetMUDBUpdateQuery());
        }

        [Fact]
        public void TimeoutCallbackFiresOnlyWhenNotStoppedInTime()
        {
            TimeoutCallback monitor = new TimeoutCallback();
            // Both cases keep the order Init, StartEvaluationTimeMonitor,
            // StopEvaluationTimeMonitor, Shutdown.
            monitor.Init();
            var timedOut = new ManualResetEvent(false);
            monitor.StartEvaluationTimeMonitor(TimeSpan.FromMilliseconds(200), () => timedOut.Set(), "test");
            // The 5-second wait leaves a wide margin over the 200 ms deadline.
            Assert.True(timedOut.WaitOne(TimeSpan.FromSeconds(5)));
            monitor.StopEvaluationTimeMonitor();
            monitor.Shutdown();

            TimeoutCallback stoppedMonitor = new TimeoutCallback();
            stoppedMonitor.Init();
            var stoppedTimedOut = new ManualResetEvent(false);
            stoppedMonitor.StartEvaluationTimeMonitor(TimeSpan.FromMilliseconds(500), () => stoppedTimedOut.Set(), "test");
            stoppedMonitor.StopEvaluationTimeMonitor();
            // A 1-second wait runs past the 500 ms deadline, so a callback that ignored the stop
            // would have set the event by now.
            Assert.False(stoppedTimedOut.WaitOne(TimeSpan.FromSeconds(1)));
            stoppedMonitor.Shutdown();
        }

        [Fact]
        public void AceVariableFromAnotherThreadIsReadOnCreatingThread()
        {
            // The lookup below asks for "PayrollPlan" and expects this ACE_-prefixed variable's
            // value.
            Environment.SetEnvironmentVariable("ACE_PayrollPlan", "Enhanced");
            MainThreadContextWrapper mainThreadContext = new MainThreadContextWrapper();
            string value = null;
            var looked = new ManualResetEvent(false);
            new Thread(() =>
            {
                TimeSpan evaluationTime;
                value = mainThreadContext.GetAceVariable("PayrollPlan", out evaluationTime);
                looked.Set();
            }).Start();

            // The lookup waits for the creating thread to pump its messages.
            Assert.False(looked.WaitOne(500));
            // Pumping here, on the thread that created the wrapper, is what lets the other
            // thread's lookup finish.
            Assert.True(TestHost.Pump(looked, TimeSpan.FromSeconds(10)));
            Assert.Equal("Enhanced", value);
        }

        [Fact]
        public void LoggerWritesFormattedMessageWithSourceToHostTracing()
        {
            TextWriter standardError = Console.Error;
            StringWriter trace = new StringWriter();
            Console.SetError(trace);
            try
            {
                new WrapperToQBLogger().LogWarning("Db", "n={0}", 3);
                // With no arguments, the braces are expected to pass through literally rather than
                // be read as a format item.
                new WrapperToQBLogger().LogInfo("Db", "{literal}");
            }
            finally
            {
                // Restoring standard error in finally keeps later output out of the captured
                // writer even if logging throws.
                Console.SetError(standardError);
            }
            Assert.Equal("Warning: Db : n=3" + Environment.NewLine + "Info: Db : {literal}" + Environment.NewLine, trace.ToString());
        }
    }
}
