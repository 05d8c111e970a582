/*
 * Holds the host's reported state and the company metadata derived from it. SetParameters compares
 * incoming values with the stored ones and then stores them. When the file-open state or the
 * connection string changed, it reloads CompanyGUID, CompanyRealmID and QBVersion through
 * CFMetadataLoader. It raises CFMetadataChanged and then MultiUserModeChanged as needed. The
 * logger and the event subscribers are excluded from serialization, so a deserialized copy has
 * neither.
 */
using System;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    [Serializable]
    internal class QBContext
    {
        [NonSerialized]
        private ILogger logger;

        public int APIVersion { get; set; }
        public string ConnectionString { get; private set; }
        public TrackingStatus TrackingStatusInfo { get; private set; }
        public bool IsMultiUserMode { get; private set; }
        public bool IsCompanyFileOpen { get; private set; }
        public string QBDataFolder { get; private set; }
        public string CompanyGUID { get; private set; }
        public string CompanyRealmID { get; private set; }
        public string QBVersion { get; private set; }
        public bool IsServerMode { get; private set; }
        public bool IsEnabledInXMF { get; private set; }

        [field: NonSerialized]
        public event EventHandler CFMetadataChanged;

        [field: NonSerialized]
        public event EventHandler MultiUserModeChanged;

        public QBContext()
        {
            // Initialize everything to defaults
            this.APIVersion = 1;
            this.ConnectionString = string.Empty;
            this.TrackingStatusInfo = TrackingStatus.NotOptedIn;
            this.IsMultiUserMode = false;
            this.IsCompanyFileOpen = false;
            this.QBDataFolder = string.Empty;
            this.CompanyGUID = string.Empty;
            this.CompanyRealmID = string.Empty;
            this.QBVersion = string.Empty;
            this.IsServerMode = false;
            this.IsEnabledInXMF = false;
        }

        public void SetLogger(ILogger logger)
        {
            this.logger = logger;
        }

        public void SetQBDataFolder(string qbDataFolder)
        {
            this.QBDataFolder = qbDataFolder;
        }

        private void RefreshCFMetadata()
        {
            try
            {
                // Reset Metadata
                this.CompanyGUID = null;
                this.CompanyRealmID = null;
                this.QBVersion = null;

                // Check if file is open
                if (!this.IsCompanyFileOpen)
                {
                    return;
                }

                // Check if conn string is valid
                if (string.IsNullOrEmpty(this.ConnectionString))
                {
                    return;
                }

                CFMetadataLoader cfMetadataLoader = new CFMetadataLoader(this.ConnectionString);
                cfMetadataLoader.Initialize(logger);

                this.CompanyGUID = cfMetadataLoader.CompanyGUID;
                this.CompanyRealmID = cfMetadataLoader.CompanyRealmID;
                this.QBVersion = cfMetadataLoader.QBVersion;
            }
            finally
            {
                OnCFMetadataChanged();
            }
        }

        public void SetParameters(string connectionString, TrackingStatus trackingStatusInfo, bool isMultiUserMode, bool isCompanyFileOpen, bool isServerMode, bool isEnabledInXMF)
        {
            bool cfMetadataChanged = false;
            bool trackingStatusChanged = false;
            bool multiUserModeChanged = false;

            if (this.IsCompanyFileOpen != isCompanyFileOpen)
                cfMetadataChanged = true;
            // string.Compare is case-sensitive and culture-aware, and it sorts null before the
            // empty string, so a change from empty to null also counts as a change.
            if (string.Compare(this.ConnectionString, connectionString) != 0)
                cfMetadataChanged = true;
            if (this.TrackingStatusInfo != trackingStatusInfo)
                trackingStatusChanged = true;
            if (this.IsMultiUserMode != isMultiUserMode)
                multiUserModeChanged = true;

            // Set new values
            this.ConnectionString = connectionString;
            this.TrackingStatusInfo = trackingStatusInfo;
            this.IsMultiUserMode = isMultiUserMode;
            this.IsCompanyFileOpen = isCompanyFileOpen;
            this.IsServerMode = isServerMode;
            this.IsEnabledInXMF = isEnabledInXMF;

            // Tracking status, server mode and the XMF flag only update stored values; no event
            // fires for them. If one call both opens the file and flips multi-user mode, both
            // events fire, metadata first.
            if (cfMetadataChanged)
                RefreshCFMetadata();

            if (multiUserModeChanged)
                OnMultiUserModeChanged();
        }

        private void OnCFMetadataChanged()
        {
            if (CFMetadataChanged != null)
            {
                CFMetadataChanged(this, EventArgs.Empty);
            }
        }

        private void OnMultiUserModeChanged()
        {
            // Exceptions from these handlers are swallowed here, whereas exceptions from
            // CFMetadataChanged handlers propagate to the caller.
            try
            {
                if (MultiUserModeChanged != null)
                {
                    MultiUserModeChanged(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
