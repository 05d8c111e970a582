/*
 * Supplies a query timeout plus the read and update SQL strings.
 */
namespace Intuit.FenriVex.FactsEngine.Helpers.Interfaces
{
    public interface IMUQuery
    {
        int GetQueryTimeout();
        string GetMUDBReadQuery();
        string GetMUDBUpdateQuery();
    }
}
