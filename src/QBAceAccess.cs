/*
 * Reads ACE variable values, either straight from the native bridge or through a main-thread
 * context that also reports how long the lookup took.
 */
using System;
using System.Runtime.InteropServices;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    internal class QBAceAccess
    {
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetACEVariableValue(string aceVariable);

        public string GetACEValue(string ACEName)
        {
            string aceValue = string.Empty;

            // A null or empty name returns an empty string without calling the native bridge.
            if (string.IsNullOrEmpty(ACEName))
            {
                return aceValue;
            }

            aceValue = GetACEVariableValue(ACEName);
            
            return aceValue;
        }

        public string GetACEValue(string ACEName, MainThreadContextWrapper mainThreadContext, out TimeSpan evaluationTime)
        {
            return mainThreadContext.GetAceVariable(ACEName, out evaluationTime);
        }
    }
}
