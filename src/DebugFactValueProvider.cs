using System;
using System.IO;
using System.Xml;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// Fact values that override the cache while _FactEngineDebugFacts.xml, plain XML in the cache's
    /// shape, is in the messages folder.
    /// </summary>
    internal class DebugFactValueProvider
    {
        private string debugFactsFile;

        public DebugFactValueProvider()
        {
            debugFactsFile = Path.Combine(QBExternMethods.GetQBDataFolder(), @"components\messages\", @"_FactEngineDebugFacts.xml");
        }

        public bool IsDebugFactsEnabled()
        {
            return File.Exists(debugFactsFile);
        }

        /// <summary>
        /// Keys match in any case; an absent key gives an empty string.
        /// </summary>
        public string GetDebugFactValue(string key)
        {
            XmlDocument factXml = new XmlDocument();
            factXml.LoadXml(File.ReadAllText(debugFactsFile));
            foreach (XmlNode factNode in factXml.SelectNodes("Facts/Fact"))
            {
                XmlNode keyNode = factNode.SelectSingleNode("Key");
                XmlNode valueNode = factNode.SelectSingleNode("Value");
                if (keyNode != null && valueNode != null && string.Equals(keyNode.InnerText, key, StringComparison.OrdinalIgnoreCase))
                {
                    return valueNode.InnerText;
                }
            }
            return string.Empty;
        }
    }
}
