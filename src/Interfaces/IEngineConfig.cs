using System;

namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// The engine's switches and timings from FactsEngineConfig.xml.
    /// </summary>
    public interface IEngineConfig
    {
        bool IsEngineTurnedOn { get; }
        bool IsMultiUserSupportForFactsTurnedOn { get; }
        TimeSpan WaitTimeAfterFileOpen { get; }
        TimeSpan QueryTimeOut { get; }
    }
}
