using System.Linq;
using Lanrora.Logger;
namespace EvriVan
{
    /// <summary>
    /// This enumeration is used to enumerate the different possible results of the Run call to Launch().
    /// An application can specify an error message to be displayed based on any of these values.
    /// </summary>
    public enum LaunchResult
    {
        /// <summary>
        /// Success is 0, the default value of the enum.
        /// </summary>
        Success,            // Successful Launch
        MissingSoftware,    // Client software is missing from the machine
        CouldNotFindStore,  // Could not find the store
        CouldNotContactStore,   // NPAgent not running. Could not contact the license server
        NoCredentials,      // Attempt to launch without logon credentials
        Error,              // Launch has failed with an internal error
        Cancelled,          // User cancelled launch (closed progress window)
        NotDownloaded,      // Application has not yet been downloaded
        CertificateError,   // Could not download client certificate for PassThrough proxy server
        PassthroughClientError, // Could not connect to the PassThrough proxy server
        AppRemoved,         // Application has become unavailable
        UnavailableDesktop, // Desktop currently not available
        NotLicensed,        // Not licensed for specified product
        CouldNotConnectToWorkstation, // Could not connect to workstation
        WorkstationInMaintenance,   // There are no available machines in the catalog that is delivering the workstation
        SessionLimitExceeded,       // Message shown when we get SessionLimitExceeded error while connecting to VDA
        /// <summary>
        /// Last value, 16, with no description given here.
        /// </summary>
        AuthProtocolError,
        EDisableFileSystemRedirectionFailed,
        EEnableFileSystemRedirectionFailed,
        EVDACloseSysFileFailed,
        ELaunchProcessCreationFailed,
        ELaunchProcessMappedStorageFailed,
        ELaunchProcessConsoleFailed,
        ELaunchProcessResourceFailed,
        ELaunchProcessAuthServerFailed,
        ELaunchProcessCWAStatusFailed,
        ELaunchProcessRegistryFailed,
        ELaunchICAPrincipalExceptionFailed,
        ELaunchEMSRegistryFailed,
        ELaunchDecryptPasswordFailed,
        ELaunchExceptionFailed,
        ELaunchWindowFailed,
        ELaunchMessageBoxFailed,
        ELaunchInversePrincipalFailed,
        EFileCopyFailed,
        EAccessDenied,
        ELaunchRTFileNotFound,
        ELaunchCTERSecDescFailed,
        FailedConnectionManagerConnection,
        HttpError,
        ResourceNotFound,
        ContentSSOFailed,
        InsufficientSecureBrowserRights,
        DomainChanged,
        WinhttpInvalidServerResponse,
        BrowserFailed,
        ContentLaunchError,
        UrlEncodingFailed,
        StoreConfigMissingOrInvalid,
        UnableToRetrieveStoreConfig,
        ServerCertError,
        AlreadyConnected,
        DesktopUnavailable,
        ServerLicensingError,
        WinStationConnectFailure,
        ResourceDisabled,
        SiteInMaintenance,
        LimitCountExceeded,
        CouldNotCreateLaunchFile,
        CouldNotGetLaunchFile,
        AppFailedToLaunch,
        UserCancelledFailedToLaunch,
        LaunchFailed,
        LaunchCancelledByAOLaunchUi,
        ResourceInvalidOrNotFoundLive,
        GetICAFileError,
        CCMInitFailed,
        CCMLoadFailed,
        LaunchInitiateFailedCWAExiting,
        LaunchInitiateFailedUTF8ConversionFailed,
        LaunchInitiateFailedInvalidParam,
        CCMError,
        NoSuitableClient,
        CommsErrorNoConnectionToVda,
        CommsErrorPrepareResultFailed,
        CommsErrorPrepareResultOverloaded,
        CommsErrorPrepareResultCredsNotSupported,
        CommsErrorPrepareResultProtocolMismatch,
        MaxTotalInstancesExceeded,
        MaxPerUserInstancesExceeded,
        MaxPerMachineInstancesExceeded,
        MaxPerEntitlementInstancesExceeded,
        AppProtectedDesktopUnavailable,
        CommsErrorRestartInProgress,
        CommsErrorRestartInvalidState,
        CommsErrorRestartGeneralFailure,
        CommsErrorNoSessionToReconnect,
        CommsErrorSpinUpFailed,
        CommsErrorApplicationDisabled,
        CommsErrorGeneralFail,
        CommsErrorGeneralRestartFailure,
        CwaErrorRequestTimeout,
        CwaErrorNetworkError,
        CancelledByUser,
        Undefined,
        ResolvingLease,
        ClientCancel,
        DownloadingIcaFile,
        FailedToGetIcaFile,
        AddingSession,
        FailedToCreateIcaFile,
        Passthrough
    }
}
