/*
 * Answers fact lookups by key and returns string.Empty when nothing matches. When a debug facts
 * provider reports itself enabled, its non-empty value wins. Otherwise the first lookup decrypts
 * the XML cache file named after the company GUID and loads its Key/Value pairs into a
 * case-insensitive dictionary. ReloadFactsCache empties that dictionary so the next lookup loads
 * the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Intuit.FenriVex.FactsEngine.Crypto;
using Intuit.FenriVex.FactsEngine.API;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public class FactValueProvider : IFactValueProvider
    {
        private string qbDataFolderPath;
        private string CompanyGUID;
        private bool IsCacheInitialized;
        private Dictionary<string, string> cacheFactStore;
        /// <summary>
        /// Static, so every instance shares it. The first lookup clears it, and only an enabled
        /// debug provider sets it back, so once debug facts are found disabled no instance checks
        /// again.
        /// </summary>
        private static bool IsDebugCheckRequired = true;

        public static IFactValueProvider CreateInstance(string qbDataFolderPath, string companyGuid)
        {
            return new FactValueProvider(qbDataFolderPath, companyGuid);
        }

        public FactValueProvider(string qbDataFolderPath, string companyGuid)
        {
            this.qbDataFolderPath = qbDataFolderPath;
            this.CompanyGUID = companyGuid;
            this.cacheFactStore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string GetFactValue(string Key)
        {
            if (IsDebugCheckRequired)
            {
                IsDebugCheckRequired = false;
                DebugFactValueProvider debugFactValueProvider = new DebugFactValueProvider();
                if (debugFactValueProvider.IsDebugFactsEnabled())
                {
                    IsDebugCheckRequired = true;
                    string debugFactValue = debugFactValueProvider.GetDebugFactValue(Key);
                    if (!string.IsNullOrEmpty(debugFactValue)) return debugFactValue;
                }
            }

            if (!IsCacheInitialized)
            {
                InitializeFactsFromCache();
                IsCacheInitialized = true;
            }

            // The dictionary ignores case, so a lookup of taxyear matches a stored TaxYear. An
            // empty dictionary returns string.Empty without looking the key up.
            if (cacheFactStore.Count > 0 && cacheFactStore.ContainsKey(Key))
            {
                return cacheFactStore[Key];
            }

            return string.Empty;
        }

        public void ReloadFactsCache()
        {
            cacheFactStore.Clear();
            IsCacheInitialized = false;
        }

        private void InitializeFactsFromCache()
        {
            // A Fact with no Key element is skipped.
            string factKey = string.Empty;
            string filePath = GetCacheFileFullPath();
            if (!string.IsNullOrEmpty(filePath))
            {
                // If the file is missing, cannot be decrypted or is malformed, the exception
                // leaves GetFactValue before IsCacheInitialized is set, so the next lookup tries
                // the load again.
                byte[] encryptedBytes = File.ReadAllBytes(filePath);
                byte[] decryptedBytes = new CryptUtil().DecryptData(encryptedBytes);
                string xmlText = System.Text.Encoding.UTF8.GetString(decryptedBytes);

                XmlDocument factXml = new XmlDocument();
                factXml.LoadXml(xmlText);
                foreach (XmlNode factNode in factXml.SelectNodes("Facts/Fact"))
                {
                    XmlNode keyNode = factNode.SelectSingleNode("Key");
                    if (keyNode != null) factKey = keyNode.InnerText;
                    XmlNode valueNode = factNode.SelectSingleNode("Value");
                    // Assigning through the indexer lets a later Fact with the same key, in any
                    // case, replace an earlier one.
                    if (keyNode != null && valueNode != null) this.cacheFactStore[factKey] = valueNode.InnerText;
                }
            }
        }


        private string GetCacheFileFullPath()
        {
            string cacheFileName = string.Format("{0}.xml", this.CompanyGUID);
            return Path.Combine(qbDataFolderPath, cacheFileName);
        }
    }
}
