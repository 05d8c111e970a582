using System.Runtime.InteropServices;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// This is the C# interface to call all C++ bridge functions
    /// </summary>
    internal static class QBExternMethods
    {
        /// <summary>
        /// Returns the QBDataFolder location
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetQBDataFolder();

        /// <summary>
        /// Returns whether the company file is locked for exclusive use
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsCompanyFileLockedAndInUse();
    }
}
