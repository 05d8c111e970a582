using System.Collections.Generic;

namespace Intuit.FenriVex.FactsEngine.API
{
    /// <summary>
    /// What the host calls on the engine: status notifications, an immediate run and the fact
    /// values of the open company file.
    /// </summary>
    public interface IFactEngine
    {
        void NotifyQBStatus(IDictionary<string, string> qbContextParams);

        void RunFactEngineNow();

        /// <summary>
        /// Null while the engine is disabled.
        /// </summary>
        IFactValueProvider GetFactValueProvider();
    }
}
