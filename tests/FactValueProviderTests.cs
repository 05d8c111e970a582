/*
 * Checks that FactValueProvider reads fact values from an encrypted cache file, named by the
 * company GUID, in the messages folder. It keeps the values it loaded until ReloadFactsCache is
 * called. A plain-text debug facts file overrides the cache while that file exists. Lookups are
 * expected to ignore case: "plan" finds both "Plan" and "PLAN".
 */
using System;
using System.IO;
using Intuit.FenriVex.FactsEngine.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Fact values from the encrypted cache, and the debug facts that override it.
    /// </summary>
    public class FactValueProviderTests
    {
        /// <summary>
        /// Builds a one-fact document with key and value inserted as they are, without XML
        /// escaping, so callers pass plain text.
        /// </summary>
        private static string Facts(string key, string value)
        {
            return string.Format("<Facts><Fact><Key>{0}</Key><Value>{1}</Value></Fact></Facts>", key, value);
        }

        [Fact]
        public void ReloadShowsRewrittenCache()
        {
            string messagesFolder = TestHost.CreateDataFolder(null);
            string cacheFile = Path.Combine(messagesFolder, TestHost.CompanyGUID + ".xml");
            TestHost.WriteEncrypted(cacheFile, Facts("Plan", "Basic"));
            var provider = FactValueProvider.CreateInstance(messagesFolder, TestHost.CompanyGUID);
            Assert.Equal("Basic", provider.GetFactValue("Plan"));

            TestHost.WriteEncrypted(cacheFile, Facts("Plan", "Premier"));
            // The provider still holds what it loaded at creation, so rewriting the file alone
            // changes nothing.
            Assert.Equal("Basic", provider.GetFactValue("Plan"));
            provider.ReloadFactsCache();
            Assert.Equal("Premier", provider.GetFactValue("Plan"));
        }

        [Fact]
        public void DebugFactsWinWhileTheirFileExists()
        {
            string messagesFolder = TestHost.CreateDataFolder(null);
            TestHost.WriteEncrypted(Path.Combine(messagesFolder, TestHost.CompanyGUID + ".xml"), Facts("Plan", "Basic"));
            string debugFile = Path.Combine(messagesFolder, "_FactEngineDebugFacts.xml");
            // The debug file is written unencrypted, unlike the cache.
            File.WriteAllText(debugFile, Facts("PLAN", "Debug"));

            // The debug check is made once per app domain while no debug file exists, so a new
            // domain sees the file as a newly started host does.
            AppDomain hostDomain = AppDomain.CreateDomain("DebugFacts", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The reader is created inside the new domain and handed back as a proxy, so each
                // lookup runs there.
                var reader = (FactReader)hostDomain.CreateInstanceAndUnwrap(typeof(FactReader).Assembly.FullName, typeof(FactReader).FullName);
                Assert.Equal("Debug", reader.GetFactValue(messagesFolder, "plan"));
                File.Delete(debugFile);
                Assert.Equal("Basic", reader.GetFactValue(messagesFolder, "plan"));
            }
            finally
            {
                // Unloading in finally removes the domain even when an assertion fails.
                AppDomain.Unload(hostDomain);
            }
        }

        /// <summary>
        /// Derives from MarshalByRefObject so calls reach the instance living in the other domain
        /// by reference instead of copying it into this one.
        /// </summary>
        public class FactReader : MarshalByRefObject
        {
            public string GetFactValue(string messagesFolder, string key)
            {
                return FactValueProvider.CreateInstance(messagesFolder, TestHost.CompanyGUID).GetFactValue(key);
            }
        }
    }
}
