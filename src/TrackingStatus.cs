namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// This enumeration indicates the opt-in status of a given feature or general
    /// metrics tracking.
    /// </summary>
    public enum TrackingStatus
    {
        /// <summary>
        /// There are multiple possible reasons why the status value may be invalid:
        /// (1) There was a read failure which resulted in a default code location of zero;
        /// (2) Input parameters to the API were null or invalid;
        /// (3) The parsing of the database value has failed because it is in an invalid format.
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Opt-in status is enabled for the feature or general metrics
        /// </summary>
        OptedIn,

        /// <summary>
        /// Opt-in status is disabled for the feature or general metrics.
        /// </summary>
        NotOptedIn,

        /// <summary>
        /// The host's notification gave no opt-in: OptInStatus false, missing or unreadable. Unlike
        /// NotOptedIn, the context's initial value, it comes from a notification.
        /// </summary>
        OptedOut
    }
}
