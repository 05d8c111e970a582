/*
 * Abstracts the check for whether the company file is locked and in use.
 */
namespace Intuit.FenriVex.FactsEngine.Helpers.Interfaces
{
    public interface ICFLockCheck
    {
        bool IsCompanyFileLockedAndInUse();
    }
}
