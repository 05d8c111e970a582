/*
 * Drives QBFactEngineFactory with data folders and configs written by TestHost. A fact value
 * provider must be given only while the config turns the engine on. Creation must throw an
 * IOException when there is no config. With the reload marker file present, a config rewritten
 * after NotifyQBStatus must take effect on the next GetFactValueProvider call.
 */
using System.Collections.Generic;
using System.IO;
using Intuit.FenriVex.FactsEngine.API;
using Intuit.FenriVex.FactsEngine.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Creating the engine from the encrypted config, and the switches that disable it.
    /// </summary>
    public class EngineConfigTests
    {
        /// <summary>
        /// Each test notifies this ControlledRelease=true status before asking for a provider. It
        /// carries no connection string.
        /// </summary>
        private static readonly Dictionary<string, string> ReleasedStatus = new Dictionary<string, string> { { "ControlledRelease", "true" } };

        [Fact]
        public void ProviderOnlyWhileEngineIsTurnedOn()
        {
            TestHost.CreateDataFolder(TestHost.Config(engineOn: true));
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();
            engine.NotifyQBStatus(ReleasedStatus);
            Assert.NotNull(engine.GetFactValueProvider());

            // A second engine is created after the folder is rewritten, since creation reads the
            // config, as MissingConfigFailsCreation shows.
            TestHost.CreateDataFolder(TestHost.Config(engineOn: false));
            IFactEngine disabledEngine = QBFactEngineFactory.CreateFactEngine();
            disabledEngine.NotifyQBStatus(ReleasedStatus);
            Assert.Null(disabledEngine.GetFactValueProvider());
        }

        [Fact]
        public void MissingConfigFailsCreation()
        {
            TestHost.CreateDataFolder(null);
            Assert.ThrowsAny<IOException>(() => QBFactEngineFactory.CreateFactEngine());
        }

        [Fact]
        public void ReloadMarkerAppliesChangedConfigOnNextCall()
        {
            string messagesFolder = TestHost.CreateDataFolder(TestHost.Config(engineOn: true));
            IFactEngine engine = QBFactEngineFactory.CreateFactEngine();
            engine.NotifyQBStatus(ReleasedStatus);

            // The marker is an empty file, so only its presence is tested.
            File.WriteAllText(Path.Combine(messagesFolder, "_FactEngineReloadConfigOnEveryAPICall"), string.Empty);
            TestHost.WriteEncrypted(Path.Combine(messagesFolder, "FactsEngineConfig.xml"), TestHost.Config(engineOn: false));

            // Null shows this call read the disabled config written after the notification.
            Assert.Null(engine.GetFactValueProvider());
        }
    }
}
