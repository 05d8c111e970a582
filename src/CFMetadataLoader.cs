/*
 * Reads the company's GUID, realm id and version in one pass over a joined preferences query. A
 * caller builds it with a connection string, calls Initialize, then reads the three properties.
 * Each stays null until Initialize runs, or when its preference name is absent, and a repeated
 * name leaves the last value read. Initialize makes its own QBDatabaseAccess with a CFLockCheck
 * and calls both close methods whether or not the query throws.
 */
using System.Data;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// Reads the company GUID, realm id and version from the company database's preferences.
    /// Errors are left to the caller.
    /// </summary>
    internal class CFMetadataLoader
    {
        private static readonly string PreferencesQuery = "SELECT B.PREFERENCE_NAME, A.PREFERENCE_VALUE FROM CF_PREF_ATTRIBUTE_VALUE A INNER JOIN CF_PREF_ATTRIBUTE B ON A.PREFERENCE_ID = B.PREFERENCE_ID";

        private string connectionString;

        public string CompanyGUID { get; private set; }
        public string CompanyRealmID { get; private set; }
        public string QBVersion { get; private set; }

        public CFMetadataLoader(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void Initialize(ILogger logger)
        {
            QBDatabaseAccess dbAccess = new QBDatabaseAccess(connectionString, new CFLockCheck(), logger);
            try
            {
                dbAccess.OpenDBConnection();
                DataSet preferences = dbAccess.FillDataSource(PreferencesQuery);
                // Only the first result table is read. A row whose name matches none of the three
                // cases is skipped.
                foreach (DataRow row in preferences.Tables[0].Rows)
                {
                    // ToString turns a database NULL (DBNull) into an empty string, so a NULL
                    // preference gives "" rather than null.
                    string value = row["PREFERENCE_VALUE"].ToString();
                    // Preference names match in any case.
                    switch (row["PREFERENCE_NAME"].ToString().ToUpperInvariant())
                    {
                        case "COMPANYGUID":
                            CompanyGUID = value;
                            break;
                        case "COMPANYREALMID":
                            CompanyRealmID = value;
                            break;
                        case "QBVERSION":
                            QBVersion = value;
                            break;
                    }
                }
            }
            finally
            {
                // Both close calls also run when FillDataSource throws, and the exception still
                // reaches the caller.
                dbAccess.CloseDataAdapter();
                dbAccess.CloseDBConnection();
            }
        }
    }
}
