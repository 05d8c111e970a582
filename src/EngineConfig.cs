/*
 * Parses the config XML into four values through the static FromXML. The setters are private, so
 * FromXML is the only way to fill them. The two timings are whole seconds turned into TimeSpans:
 * WaitTimeAfterFileOpenInSeconds="30" gives 00:00:30.
 */
using System;
using System.Xml.Linq;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine
{
    /// <summary>
    /// The engine's config, read from the FactsEngineConfig element's attributes.
    /// </summary>
    public class EngineConfig : IEngineConfig
    {
        public bool IsEngineTurnedOn { get; private set; }
        public bool IsMultiUserSupportForFactsTurnedOn { get; private set; }
        public TimeSpan WaitTimeAfterFileOpen { get; private set; }
        public TimeSpan QueryTimeOut { get; private set; }

        /// <summary>
        /// A missing or malformed attribute throws. Example:
        /// &lt;FactsEngineConfig IsEngineTurnedOn="true" IsMultiUserSupportForFactsTurnedOn="false"
        /// WaitTimeAfterFileOpenInSeconds="30" QueryTimeOutInSeconds="15" /&gt;
        /// </summary>
        public static IEngineConfig FromXML(string xmlText)
        {
            // A root of another name makes Element return null, and the first attribute read below
            // then throws a NullReferenceException.
            XElement configXML = XDocument.Parse(xmlText).Element("FactsEngineConfig");

            EngineConfig engineConfig = new EngineConfig();
            // The explicit bool conversion throws ArgumentNullException for a missing attribute
            // and FormatException for text it cannot parse.
            engineConfig.IsEngineTurnedOn = (bool)configXML.Attribute("IsEngineTurnedOn");
            engineConfig.IsMultiUserSupportForFactsTurnedOn = (bool)configXML.Attribute("IsMultiUserSupportForFactsTurnedOn");
            // The int conversion rejects a fractional value such as "1.5" with a FormatException.
            engineConfig.WaitTimeAfterFileOpen = TimeSpan.FromSeconds((int)configXML.Attribute("WaitTimeAfterFileOpenInSeconds"));
            engineConfig.QueryTimeOut = TimeSpan.FromSeconds((int)configXML.Attribute("QueryTimeOutInSeconds"));
            return engineConfig;
        }
    }
}
