/*
 * Wraps one SQL Anywhere connection. OpenDBConnection refuses to connect while the company file is
 * locked; after that, callers run scalar reads, parameterized non-queries, or a fill-then-update
 * cycle on a DataSet. The running command and the fill adapter are kept in fields, so
 * CloseDBConnection can cancel the command and UpdateDataSource can reuse the adapter.
 * FillDataSource must come before UpdateDataSource.
 */
using System;
using System.Data;

using Sap.Data.SQLAnywhere;

using Intuit.FenriVex.FactsEngine.Helpers.Interfaces;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    internal class QBDatabaseAccess
    {
        private static readonly string LogSourceName = "QBDatabaseAccess";

        private ILogger logger;
        private string connectionString;
        /// <summary>
        /// Null until OpenDBConnection succeeds and again after CloseDBConnection, so query methods
        /// must run between those calls.
        /// </summary>
        private SAConnection saConnection;
        /// <summary>
        /// Holds the command being executed, cleared in each finally block, so AbortOnGoingCommand
        /// can cancel it.
        /// </summary>
        private SACommand saCommand;
        private SADataAdapter adapter;
        private ICFLockCheck cfLockCheck;

        public QBDatabaseAccess(string dbConnString, ICFLockCheck cfLockCheck, ILogger logger)
        {
            if (cfLockCheck == null)
            {
                throw new ArgumentNullException("cfLockCheck", "An instance of ICFLockCheck is required");
            }

            connectionString = dbConnString;
            // Disabling pooling means Close really ends the database connection instead of
            // returning it to a pool.
            connectionString += ";Pooling=false";
            this.cfLockCheck = cfLockCheck;

            this.logger = logger;
        }
            
        public void OpenDBConnection()
        {
            // The lock check runs before any connection attempt; a locked file throws and leaves
            // saConnection unchanged.
            if (IsCompanyFileLockedAndInUse())
            {
                throw new Exception("Company file is locked for exclusive access");
            }

            saConnection = new SAConnection(this.connectionString);
            saConnection.Open();
        }

        public void CloseDBConnection()
        {
            // Cancelling first lets a query running on another thread stop before the connection
            // under it is closed.
            AbortOnGoingCommand();
            if (saConnection != null)
            {
                saConnection.Close();
                saConnection.Dispose();
                saConnection = null;
            }
        }

        public string ExecuteSQLQuery(string sqlQuery)
        {
            if(string.IsNullOrEmpty(sqlQuery))
            {
                logger.LogWarning(LogSourceName, "SQL query is Null:{0}", sqlQuery);
                return string.Empty;
            }

            string returnStr = string.Empty;
            SADataReader sqlReader = null;

            try
            {
                using (saCommand = saConnection.CreateCommand())
                {
                    saCommand.CommandText = sqlQuery;
                    using (sqlReader = saCommand.ExecuteReader())
                    {
                        if (sqlReader != null)
                        {
                            // Only the first row's first column is read: rows 5 and 7 give "5", no
                            // rows give an empty string, and a DBNull value also gives an empty
                            // string.
                            while (sqlReader.Read())
                            {
                                if (sqlReader.FieldCount > 0 && sqlReader[0] != null)
                                    returnStr = sqlReader[0].ToString();
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Clearing the field after the using block has disposed the command keeps
                // AbortOnGoingCommand from cancelling a finished command.
                saCommand = null;
            }
            return returnStr;
        }

        public string ExecuteSQLQuery(string sqlQuery, params string[] QueryParameters)
        {
            if (string.IsNullOrEmpty(sqlQuery))
            {
                throw new ArgumentNullException(sqlQuery);
            }

            // Without parameters this falls back to the reader overload, which returns the first
            // column's value rather than an affected-row count.
            if (QueryParameters == null || QueryParameters.Length == 0)
            {
                return ExecuteSQLQuery(sqlQuery);
            }

            string returnStr = string.Empty;
            SAParameter parameter = null;

            try
            {
                using (saCommand = saConnection.CreateCommand())
                {
                    saCommand.CommandText = sqlQuery;
                    // Parameters are bound by position in array order, and each is typed as
                    // NVarChar whatever the column type.
                    foreach (var param in QueryParameters)
                    {
                        parameter = new SAParameter();
                        parameter.SADbType = SADbType.NVarChar;
                        parameter.Value = param;
                        saCommand.Parameters.Add(parameter);
                    }
                    var recordsAffected = saCommand.ExecuteNonQuery();
                    // The result is the affected-row count as text, for example "1" after updating
                    // one row.
                    returnStr = recordsAffected.ToString();
                }
            }
            finally
            {
                parameter = null;
                saCommand = null;
            }

            return returnStr;
        }

        private bool IsCompanyFileLockedAndInUse()
        {
            return cfLockCheck.IsCompanyFileLockedAndInUse();
        }

        private void AbortOnGoingCommand()
        {
            // Cancel errors are logged and swallowed so that CloseDBConnection still goes on to
            // close the connection.
            try
            {
                if (saCommand != null)
                {
                    this.logger.LogInfo(LogSourceName, "FactEngine : Cancelling SQL Command");
                    saCommand.Cancel();
                }
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(LogSourceName, "FactEngine : An error occurred while cancelling a SQL command; Error:{0}", ex.ToString());
            }
        }

        public DataSet FillDataSource(String query)
        {
            var factTable = new DataSet();

            try
            {
                // The adapter is kept in a field because UpdateDataSource builds its commands from
                // this SelectCommand.
                adapter = new SADataAdapter();
                adapter.SelectCommand = new SACommand(query, saConnection);
                adapter.Fill(factTable);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(LogSourceName, "FactEngine : An error occurred while reading facts table; Error:{0}", ex.ToString());
            }

            return factTable;
        }

        public void CloseDataAdapter()
        {
            try
            {
                if (adapter != null)
                {
                    adapter.Dispose();
                    adapter = null;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(LogSourceName, "FactEngine : An error occurred while closing data adapter; Error:{0}", ex.ToString());
            }
        }

        public bool UpdateDataSource(DataSet dataSet)
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException("FactsDataSet is null");
            }
            if (adapter == null)
            {
                throw new Exception("Adapter is null");
            }

            try
            {
                // The builder derives the insert and update statements from the adapter's select
                // query, so the query given to FillDataSource shapes what Update writes.
                using (var commandBuilder = new SACommandBuilder(adapter))
                {
                    adapter.InsertCommand = commandBuilder.GetInsertCommand();
                    adapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                    // A batch size of zero lets ADO.NET send the largest batch the server
                    // supports.
                    adapter.UpdateBatchSize = 0;
                    adapter.Update(dataSet);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(LogSourceName, "FactEngine : An error occurred while updating facts table; Error:{0}", ex.ToString());
                return false;
            }

            return true;
        }
    }
}
