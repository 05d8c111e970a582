namespace Intuit.FenriVex.FactsEngine.API
{
    /// <summary>
    /// Serves the fact values of one company file.
    /// </summary>
    public interface IFactValueProvider
    {
        /// <summary>
        /// Returns an empty string for an unknown key.
        /// </summary>
        string GetFactValue(string Key);

        void ReloadFactsCache();
    }
}
