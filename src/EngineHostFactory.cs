/*
 * Creates EngineHost inside a new app domain named FactEngine, which copies the current domain's
 * setup. It returns both the remoting proxy and the domain, so the caller can run through one and
 * later unload the other. UnloadAppDomain logs a failed unload instead of throwing.
 */
using System;
using System.Reflection;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// Makes the engine host in an app domain of its own, so a run can be unloaded whatever it
    /// leaves behind.
    /// </summary>
    internal static class EngineHostFactory
    {
        public static void CreateEngineHost(QBContext qbContext, MainThreadContextWrapper mainThreadContext, out IEngineHost engineHost, out AppDomain engineAppDomain)
        {
            engineAppDomain = AppDomain.CreateDomain("FactEngine", null, AppDomain.CurrentDomain.SetupInformation);
            // EngineHost derives from MarshalByRefObject, so this returns a proxy. The one-element
            // argument array picks EngineHost's constructor that takes the main thread context.
            engineHost = (IEngineHost)engineAppDomain.CreateInstanceAndUnwrap(typeof(EngineHost).Assembly.FullName, typeof(EngineHost).FullName, false,
                BindingFlags.Instance | BindingFlags.Public, null, new object[] { mainThreadContext }, null, null);
            // Initialize runs before the proxy is handed out, so a host returned here already
            // holds the context.
            engineHost.Initialize(qbContext);
        }

        public static void UnloadAppDomain(AppDomain engineAppDomain, ILogger logger)
        {
            try
            {
                AppDomain.Unload(engineAppDomain);
            }
            catch (Exception ex)
            {
                logger.LogError("EngineHostFactory", "EngineHostFactory.UnloadAppDomain: An error occurred while unloading the engine app domain; Error:{0}", ex.ToString());
            }
        }
    }
}
