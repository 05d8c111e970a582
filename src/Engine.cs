using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Intuit.FenriVex.FactsEngine.Crypto;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// One run of the facts engine: evaluates the facts of CF_FACT, writes their values back and
    /// into the encrypted cache that FactValueProvider reads.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Name of the manual-reset event that is set when a run ends, however it ends.
        /// </summary>
        public static readonly string EngineCompletedEventName = @"FactEngineCompleted";

        private static readonly string LogSourceName = "Engine";
        private static readonly string FactsQuery = "SELECT FACT_KEY, FACT_QUERY, FACT_VALUE FROM CF_FACT";

        private QBContext qbContext;
        private MainThreadContextWrapper mainThreadContext;
        private ILogger logger;
        private QBDatabaseAccess dbAccess;

        internal Engine(QBContext qbContext, MainThreadContextWrapper mainThreadContext, ILogger logger)
        {
            this.qbContext = qbContext;
            this.mainThreadContext = mainThreadContext;
            this.logger = logger;
        }

        public void Run()
        {
            EventWaitHandle engineCompletedEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EngineCompletedEventName);
            try
            {
                string messagesFolder = Path.Combine(qbContext.QBDataFolder, @"components\messages\");

                dbAccess = new QBDatabaseAccess(qbContext.ConnectionString, new CFLockCheck(), logger);
                dbAccess.OpenDBConnection();

                DataSet facts = dbAccess.FillDataSource(FactsQuery);
                EvaluateFacts(facts.Tables[0]);
                dbAccess.UpdateDataSource(facts);
                dbAccess.CloseDataAdapter();

                if (qbContext.IsMultiUserMode)
                {
                    UpdateLastUploadedTime(new MUQuery(Path.Combine(messagesFolder, @"FactEngineMUQuery.xml")));
                }

                WriteFactsCache(facts.Tables[0], Path.Combine(messagesFolder, string.Format("{0}.xml", qbContext.CompanyGUID)));
                logger.LogInfo(LogSourceName, "FactEngine : Run completed; Facts:{0}", facts.Tables[0].Rows.Count);
            }
            finally
            {
                try
                {
                    if (dbAccess != null)
                    {
                        dbAccess.CloseDBConnection();
                    }
                }
                finally
                {
                    engineCompletedEvent.Set();
                    engineCompletedEvent.Close();
                }
            }
        }

        /// <summary>
        /// Closing the connection cancels a running command, which ends the run.
        /// </summary>
        public void Abort()
        {
            logger.LogInfo(LogSourceName, "FactEngine : Aborting the run");
            if (dbAccess != null)
            {
                dbAccess.CloseDBConnection();
            }
        }

        /// <summary>
        /// A fact with a query gets the query's value; one without gets the ACE variable named by
        /// its key, read on the host's main thread.
        /// </summary>
        private void EvaluateFacts(DataTable factTable)
        {
            QBAceAccess aceAccess = new QBAceAccess();
            foreach (DataRow factRow in factTable.Rows)
            {
                string factKey = factRow["FACT_KEY"].ToString();
                string factQuery = factRow["FACT_QUERY"].ToString();
                if (string.IsNullOrEmpty(factQuery))
                {
                    TimeSpan evaluationTime;
                    factRow["FACT_VALUE"] = aceAccess.GetACEValue(factKey, mainThreadContext, out evaluationTime);
                    logger.LogDebug(LogSourceName, "FactEngine : ACE fact {0} evaluated in {1} ms", factKey, evaluationTime.TotalMilliseconds);
                }
                else
                {
                    factRow["FACT_VALUE"] = dbAccess.ExecuteSQLQuery(factQuery);
                }
            }
        }

        /// <summary>
        /// In multi-user mode the upload time is stamped in the company file; the statement is
        /// aborted when it outlasts the query timeout.
        /// </summary>
        private void UpdateLastUploadedTime(MUQuery muQuery)
        {
            TimeoutCallback timeoutCallback = new TimeoutCallback();
            timeoutCallback.Init();
            try
            {
                timeoutCallback.StartEvaluationTimeMonitor(TimeSpan.FromSeconds(muQuery.GetQueryTimeout()), Abort, "UpdateLastUpdatedTimestamp");
                dbAccess.ExecuteSQLQuery(muQuery.GetMUDBUpdateQuery(), DateTime.Now.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                timeoutCallback.StopEvaluationTimeMonitor();
                timeoutCallback.Shutdown();
            }
        }

        private void WriteFactsCache(DataTable factTable, string cacheFilePath)
        {
            XElement factsXml = new XElement("Facts");
            foreach (DataRow factRow in factTable.Rows)
            {
                factsXml.Add(new XElement("Fact", new XElement("Key", factRow["FACT_KEY"].ToString()), new XElement("Value", factRow["FACT_VALUE"].ToString())));
            }

            byte[] plainBytes = Encoding.UTF8.GetBytes(factsXml.ToString());
            File.WriteAllBytes(cacheFilePath, new CryptUtil().EncryptData(plainBytes));
        }
    }
}
