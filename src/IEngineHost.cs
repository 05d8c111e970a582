namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// Defines basic methods which an EngineHost should have
    /// </summary>
    internal interface IEngineHost
    {
        /// <summary>
        /// Receives the host context before Run is called.
        /// </summary>
        void Initialize(QBContext qbContext);

        void Run();

        /// <summary>
        /// Stops a run that is in progress.
        /// </summary>
        void Abort();
    }
} // namespace Intuit.FenriVex.FactsEngine.Helpers
