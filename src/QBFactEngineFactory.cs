/*
 * Returns a new QBFactEngine on each call, with all of its constructor's setup.
 */
using Intuit.FenriVex.FactsEngine.API;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public static class QBFactEngineFactory
    {
        public static IFactEngine CreateFactEngine()
        {
            return new QBFactEngine();
        }
    }
}
