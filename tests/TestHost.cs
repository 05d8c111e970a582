using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Intuit.FenriVex.FactsEngine.Crypto;
using MySqlConnector;
using Xunit;

// One host process: the tests share the bridge's environment, the database server and the named
// mutex and event of the engine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Does the host's part for the tests: the data folder, the company database and the main thread.
    /// </summary>
    internal static class TestHost
    {
        public const string CompanyGUID = "7d0c1f3e-5b2a-4c8e-9f61-2a4b8c0d1e23";

        public static string Config(bool engineOn = true, bool multiUserOn = false, int waitSeconds = 30)
        {
            return string.Format("<FactsEngineConfig IsEngineTurnedOn=\"{0}\" IsMultiUserSupportForFactsTurnedOn=\"{1}\" WaitTimeAfterFileOpenInSeconds=\"{2}\" QueryTimeOutInSeconds=\"15\" />",
                engineOn ? "true" : "false", multiUserOn ? "true" : "false", waitSeconds);
        }

        /// <summary>
        /// A new data folder that the bridge reports; returns its messages folder, holding the
        /// encrypted config unless it is null.
        /// </summary>
        public static string CreateDataFolder(string configXml)
        {
            string dataFolder = Path.Combine(Path.GetTempPath(), "factsengine-tests", Guid.NewGuid().ToString());
            string messagesFolder = Path.Combine(dataFolder, "components", "messages");
            Directory.CreateDirectory(messagesFolder);
            Environment.SetEnvironmentVariable("QB_DATA_FOLDER", dataFolder);
            if (configXml != null)
            {
                WriteEncrypted(Path.Combine(messagesFolder, "FactsEngineConfig.xml"), configXml);
            }
            return messagesFolder;
        }

        public static void WriteEncrypted(string path, string text)
        {
            File.WriteAllBytes(path, new CryptUtil().EncryptData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// A new company database made from the example's SQL; returns its connection string.
        /// </summary>
        public static string CreateCompanyDatabase()
        {
            string server = "Server=127.0.0.1;Port=3407;User ID=facts;Password=facts";
            string database = "test_" + Guid.NewGuid().ToString("N");
            Execute(server, "CREATE DATABASE " + database);
            string connectionString = server + ";Database=" + database;
            Execute(connectionString, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "company.sql")));
            return connectionString;
        }

        public static void Execute(string connectionString, string sql)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public static string Query(string connectionString, string sql)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                return Convert.ToString(new MySqlCommand(sql, connection).ExecuteScalar());
            }
        }

        public static Dictionary<string, string> OpenStatus(string connectionString, bool multiUser = false)
        {
            return new Dictionary<string, string>
            {
                { "ControlledRelease", "true" },
                { "IPDFactsEnabledForMultiUser", "true" },
                { "OptInStatus", "true" },
                { "MultiUserMode", multiUser ? "true" : "false" },
                { "CFOpen", "true" },
                { "ConnectionString", connectionString },
            };
        }

        /// <summary>
        /// Pumps this thread's messages, as the host's main thread does, until the handle is set or
        /// the time is up.
        /// </summary>
        public static bool Pump(WaitHandle handle, TimeSpan timeLimit)
        {
            DateTime end = DateTime.Now + timeLimit;
            while (!handle.WaitOne(10))
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Application.DoEvents();
            }
            return true;
        }

        /// <summary>
        /// Pumps until the engine's completed event is set and its thread has let go of the mutex
        /// that allows one run at a time.
        /// </summary>
        public static bool PumpUntilRunEnds(WaitHandle engineCompleted)
        {
            bool completed = Pump(engineCompleted, TimeSpan.FromSeconds(30));
            Mutex engineRunning;
            while (Mutex.TryOpenExisting("FactEngineRunning", out engineRunning))
            {
                engineRunning.Close();
                Thread.Sleep(50);
            }
            return completed;
        }
    }
}
