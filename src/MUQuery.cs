/*
 * Provides the SQL statements that read and update the stored last-uploaded time, plus the query
 * timeout in seconds. The constructor loads them from an encrypted XML file when that file exists,
 * and the getters only return what was loaded. When the file is absent, or loading hits any of the
 * caught exceptions, all three values fall back to the built-in defaults together.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Intuit.FenriVex.FactsEngine.Crypto;
using Intuit.FenriVex.FactsEngine.Interfaces;
using Intuit.FenriVex.FactsEngine.Helpers.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public class MUQuery : IMUQuery
    {
        /// <summary>
        /// Returns the largest value stored for the preference named FACTSLASTUPLOADEDTIME,
        /// matching the name after uppercasing it.
        /// </summary>
        private static readonly string defaultDBReadQuery = "SELECT MAX(PREFERENCE_VALUE) FROM CF_PREF_ATTRIBUTE_VALUE A INNER JOIN CF_PREF_ATTRIBUTE B ON A.PREFERENCE_ID = B.PREFERENCE_ID WHERE  upper(B.PREFERENCE_NAME) = 'FACTSLASTUPLOADEDTIME'";
        /// <summary>
        /// Takes one positional parameter, the new value, and writes it to every value row of that
        /// preference.
        /// </summary>
        private static readonly string defaultDBUpdateQuery = "UPDATE cf_pref_attribute_value cpav SET preference_value = ? WHERE EXISTS ( SELECT 1 FROM cf_pref_attribute cpa WHERE cpav.preference_id = cpa.preference_id AND  upper(cpa.preference_name)= 'FACTSLASTUPLOADEDTIME')";
        private static readonly int defaultQueryTimeoutInSeconds = 15;

        private string factEngineMUQueryFile = string.Empty;
        private string dbReadQuery = defaultDBReadQuery;
        private string dbUpdateQuery = defaultDBUpdateQuery;
        private int dbQueryTimeout;

        public MUQuery(String factEngineMUQueryFilePath)
        {
            this.factEngineMUQueryFile = factEngineMUQueryFilePath;
            GetQueries();
        }

        public int GetQueryTimeout()
        {
            return this.dbQueryTimeout;
        }

        public string GetMUDBReadQuery()
        {
            return this.dbReadQuery;
        }

        public string GetMUDBUpdateQuery()
        {
            return this.dbUpdateQuery;
        }

        private void SetDefaults()
        {
            this.dbReadQuery = defaultDBReadQuery;
            this.dbUpdateQuery = defaultDBUpdateQuery;
            this.dbQueryTimeout = defaultQueryTimeoutInSeconds;
        }

        private void GetQueries()
        {
            if (!File.Exists(factEngineMUQueryFile))
            {
                SetDefaults();
                return;
            }
            try
            {
                // decrypt the config file
                byte[] encryptedBytes = File.ReadAllBytes(this.factEngineMUQueryFile);
                byte[] decryptedBytes = new CryptUtil().DecryptData(encryptedBytes);
                // Decoded as ASCII, whereas the fact cache is decoded as UTF-8.
                string dbQueryXml = System.Text.Encoding.ASCII.GetString(decryptedBytes);
                // A missing FactsEngineMUSupport or FactsEngineMUDBSupport element, or a missing
                // QueryTimeoutInSeconds attribute, surfaces as a NullReferenceException and is
                // caught below.
                XElement queryDataXML = XDocument.Parse(dbQueryXml).Element("FactsEngineMUSupport").Element("FactsEngineMUDBSupport");
                // The timeout is set before the queries; a query left absent from the file keeps
                // its default.
                this.dbQueryTimeout = int.Parse(queryDataXML.Attribute("QueryTimeoutInSeconds").Value);
                foreach (XElement element in queryDataXML.Elements("FactsEngineMUQuery"))
                {
                    // Action matching is ordinal and case-sensitive. Unknown actions are ignored,
                    // and when two entries share an action the later Query wins. An entry without
                    // Action or Query throws a NullReferenceException.
                    if (element.Element("Action").Value.Equals("ReadLastUpdatedTimestamp"))
                    {
                        this.dbReadQuery = element.Element("Query").Value;
                    }
                    else if (element.Element("Action").Value.Equals("UpdateLastUpdatedTimestamp"))
                    {
                        this.dbUpdateQuery = element.Element("Query").Value;
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // SetDefaults resets the timeout and both queries. A failure after the timeout or
                // one query was already read therefore never leaves values from the file mixed
                // with defaults.
                SetDefaults();
            }
            catch (System.InvalidOperationException)
            {
                SetDefaults();
            }
            catch (System.NullReferenceException)
            {
                SetDefaults();
            }
            catch (System.FormatException)
            {
                SetDefaults();
            }
            catch (System.Xml.XmlException)
            {
                SetDefaults();
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                SetDefaults();
            }
            catch (System.UnauthorizedAccessException)
            {
                SetDefaults();
            }
            catch (System.AccessViolationException)
            {
                SetDefaults();
            }
        }
    }
}
