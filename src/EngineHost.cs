using System;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// Lives in the engine app domain and runs the engine there; the host's main thread context
    /// is reached through its remoting proxy.
    /// </summary>
    internal class EngineHost : MarshalByRefObject, IEngineHost
    {
        private QBContext qbContext;
        private MainThreadContextWrapper mainThreadContext;
        private Engine engine;

        public EngineHost(MainThreadContextWrapper mainThreadContext)
        {
            this.mainThreadContext = mainThreadContext;
        }

        public void Initialize(QBContext qbContext)
        {
            this.qbContext = qbContext;
        }

        public void Run()
        {
            engine = new Engine(qbContext, mainThreadContext, Factory.GetInstance<ILogger>());
            engine.Run();
        }

        public void Abort()
        {
            if (engine != null)
            {
                engine.Abort();
            }
        }
    }
}
