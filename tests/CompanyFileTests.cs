/*
 * Checks company metadata reading and update failure against a database made by TestHost. With
 * QB_CF_LOCKED set to 1, SetParameters must throw a message containing "locked" and leave
 * CompanyGUID null, while a later context reads the GUID, realm id and version. UpdateDataSource
 * must report a failed update as false rather than throw.
 */
using System;
using System.Data;
using Intuit.FenriVex.FactsEngine.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The company metadata read when the file opens, through the lock check.
    /// </summary>
    public class CompanyFileTests
    {
        [Fact]
        public void MetadataIsReadOnlyWhileFileIsNotLocked()
        {
            string connectionString = TestHost.CreateCompanyDatabase();
            QBContext context = new QBContext();
            Environment.SetEnvironmentVariable("QB_CF_LOCKED", "1");
            try
            {
                Exception refused = Assert.ThrowsAny<Exception>(() => context.SetParameters(connectionString, TrackingStatus.OptedIn, false, true, false, true));
                Assert.Contains("locked", refused.Message);
                Assert.Null(context.CompanyGUID);
            }
            finally
            {
                // Cleared in finally, so the unlocked half below and later tests run without it
                // even when an assertion fails.
                Environment.SetEnvironmentVariable("QB_CF_LOCKED", null);
            }

            // A fresh context, so nothing from the refused attempt can carry over.
            QBContext unlockedContext = new QBContext();
            unlockedContext.SetParameters(connectionString, TrackingStatus.OptedIn, false, true, false, true);
            Assert.Equal(TestHost.CompanyGUID, unlockedContext.CompanyGUID);
            Assert.Equal("9130354987", unlockedContext.CompanyRealmID);
            Assert.Equal("34.0", unlockedContext.QBVersion);
        }

        [Fact]
        public void UpdateDataSourceReportsAFailedUpdate()
        {
            QBDatabaseAccess dbAccess = new QBDatabaseAccess(TestHost.CreateCompanyDatabase(), new CFLockCheck(), new WrapperToQBLogger());
            dbAccess.OpenDBConnection();
            try
            {
                DataSet facts = dbAccess.FillDataSource("SELECT FACT_KEY, FACT_QUERY, FACT_VALUE FROM CF_FACT");
                // Adds a CompanyCountry row, a key the test database already holds in CF_FACT.
                // Writing it back is expected to fail.
                facts.Tables[0].Rows.Add("CompanyCountry", null, "Canada");
                Assert.False(dbAccess.UpdateDataSource(facts));
            }
            finally
            {
                // The connection is closed even when an assertion fails.
                dbAccess.CloseDBConnection();
            }
        }
    }
}
