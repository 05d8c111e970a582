using Intuit.FenriVex.FactsEngine.Helpers.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// Asks the host's bridge whether the company file is locked.
    /// </summary>
    internal class CFLockCheck : ICFLockCheck
    {
        public bool IsCompanyFileLockedAndInUse()
        {
            return QBExternMethods.IsCompanyFileLockedAndInUse();
        }
    }
}
