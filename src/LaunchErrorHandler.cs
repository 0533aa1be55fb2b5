/*
 * Turns a list of launch results for one transaction into the text and codes that are shown and
 * reported: a message, title, error code, cancellation reason, recommendation, remedy and
 * component name. GetErrorDisplayInfo runs an ordered chain of Contains checks, picks the first
 * result that matches, and fills an ErrorDisplayInfo from several dictionaries that share the same
 * result keys. DisplayLaunchError then either pushes that info to LaunchProgressUI and the store,
 * or packs it into a delimited string with JSON context. Raw CCM codes and extended comms codes
 * are kept per transaction id in two public dictionaries and read back while the info is built, so
 * the Set calls must come before the display and the Clear calls after it.
 * GetCommsErrorToLaunchResult and GetCCMExceptiontoLaunchResult turn lower-level failures into the
 * results that feed the chain.
 */
using SessionLaunchEvent = EvriVan;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

using Lanrora.BaseClassLibrary;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.BaseClassLibrary.Helper;
using Lanrora.BaseClassLibrary.Shims;
using EvriVan;
using Lanrora.Logger;
using Lanrora.Model;
using Lanrora.Resources;

namespace EvriVan
{
    /// <summary>
    /// Only one instance exists, reached through Instance, so every caller shares the same lookup
    /// tables and the same per-transaction code dictionaries. Entries a caller adds for one
    /// transaction stay visible to all later callers until they are cleared.
    /// </summary>
    public class LaunchErrorHandler
    {
        /// <summary>
        /// Raw values of CCMErrorException.ErrorCode that get a dedicated launch result in
        /// GetCCMExceptiontoLaunchResult. The cast there compares against these numbers, so the
        /// position of each member matters as much as its name.
        /// </summary>
        public enum LaunchInitCCMError
        {
            /// <summary>
            /// OPERATION_SUCCESS has no case in GetCCMExceptiontoLaunchResult. A code of 0
            /// therefore reaches the default branch, is not in CCMErrorCodes, and ends up as
            /// CouldNotCreateLaunchFile.
            /// </summary>
            OPERATION_SUCCESS = 0,
            INVALID_PARAM = 1,
            LANRORA_EXITING,
            CCM_LOAD_FAILED,
            UTF8_CONV_FAILED,
            CCM_FUNCTION_NOT_FOUND

        }

        /// <summary>
        /// _remedyMap stores these as member names produced by ToString(), not as enum values, and
        /// DisplayLaunchError passes that text to LaunchProgressUI. Renaming a member therefore
        /// changes the string that callers receive.
        /// </summary>
        public enum RemedyType
        {
            /// <summary>
            /// Most results map to None. That still yields the text "None" for the remedy, never an
            /// empty string.
            /// </summary>
            None,
            /// <summary>
            /// Chosen in _remedyMap for CommsErrorNoConnectionToVda, the PrepareResultFailed,
            /// Overloaded and ProtocolMismatch comms results, and CommsErrorSpinUpFailed.
            /// </summary>
            RestartVDA,
            /// <summary>
            /// Chosen for WinStationConnectFailure, CouldNotCreateLaunchFile, the CCM init, load
            /// and general errors, and the three LaunchInitiateFailed results.
            /// </summary>
            RestartCWA,
            ReLogin,
            RefreshCWA,
            WaitAndRetry
        }

        /// <summary>
        /// Used as the component name for any result found in _storeFrontComponentErrorCodeMap,
        /// both when AppendErrorResult fills the info and as the component that GetRecommendation
        /// passes to the error mapper.
        /// </summary>
        private const string StoreFrontComponentName = "Storefront";

        /// <summary>
        /// Stays null until the first read of Instance. After that it holds the one handler for the
        /// life of the process.
        /// </summary>
        private static LaunchErrorHandler _instance = null;

        /// <summary>
        /// Holds the user-facing message for each result. AppendErrorResult reads it, and so do the
        /// CCMError and LaunchFailed branches. Several results share one text: LaunchFailed,
        /// AppFailedToLaunch and CommsErrorGeneralFail all show CommonResource.LaunchFailed. The
        /// lookups index the map directly, so any result that reaches AppendErrorResult needs an
        /// entry here or a KeyNotFoundException is thrown. The CommonResource properties are read
        /// once, when the field initializer runs at construction, and the strings are kept as they
        /// were at that moment.
        /// </summary>
        private Dictionary<SessionLaunchEvent.LaunchResult, string> _launchResultErrorMessageMap = new Dictionary<SessionLaunchEvent.LaunchResult, string>
        {
            { SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid, CommonResource.NoCredentialsSupplied},
            { SessionLaunchEvent.LaunchResult.CouldNotContactStore, CommonResource.CouldNotStartApp},
            { SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig, CommonResource.StoreNotFound},
            { SessionLaunchEvent.LaunchResult.NotDownloaded, CommonResource.NotDownloaded},
            { SessionLaunchEvent.LaunchResult.ServerCertError, CommonResource.LaunchFailedCertificate},
            { SessionLaunchEvent.LaunchResult.AlreadyConnected, CommonResource.LaunchCurrentDesktop},
            { SessionLaunchEvent.LaunchResult.DesktopUnavailable, CommonResource.UnavailableDesktop},
            { SessionLaunchEvent.LaunchResult.ServerLicensingError, CommonResource.NotLicensed},
            { SessionLaunchEvent.LaunchResult.WinStationConnectFailure, CommonResource.CouldNotConnectToWorkstation},
            { SessionLaunchEvent.LaunchResult.ResourceDisabled, CommonResource.ResourceDisabled},
            { SessionLaunchEvent.LaunchResult.SiteInMaintenance, CommonResource.WorkstationInMaintenance},
            { SessionLaunchEvent.LaunchResult.LimitCountExceeded, CommonResource.SessionExceeded},
            { SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile, CommonResource.ICAFileLaunchFail},
            { SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile, CommonResource.ICAFileRetrieveError},
            { SessionLaunchEvent.LaunchResult.AppFailedToLaunch, CommonResource.LaunchFailed},
            { SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch, CommonResource.LaunchFailedUserCancel},
            { SessionLaunchEvent.LaunchResult.LaunchFailed, CommonResource.LaunchFailed},
            { SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi, CommonResource.LaunchFailedUserCancel},
            { SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive, CommonResource.ResourceNotFound},
            { SessionLaunchEvent.LaunchResult.AppRemoved, CommonResource.AppRemoved},
            { SessionLaunchEvent.LaunchResult.GetICAFileError, CommonResource.ICAFileRetrieveErrorReconnection},
            { SessionLaunchEvent.LaunchResult.CCMInitFailed, CommonResource.CCMInitFailed},
            { SessionLaunchEvent.LaunchResult.CCMLoadFailed, CommonResource.CCMLoadFailed},
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting, CommonResource.AppExiting},
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed, CommonResource.UTF8ConversionFailed},
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam, CommonResource.InvalidIcaParams},
            { SessionLaunchEvent.LaunchResult.CCMError, CommonResource.CCMError},
            { SessionLaunchEvent.LaunchResult.NoSuitableClient, CommonResource.NoSuitableClient},
            { SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda, CommonResource.NoConnectionToVda},
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed, CommonResource.PrepareResultFailed},
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded, CommonResource.PrepareResultOverload},
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported, CommonResource.PrepareResultCredsNotSupported},
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch, CommonResource.ProtocolMismatch},
            { SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded, CommonResource.MaxTotalInstancesExceeded},
            { SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded, CommonResource.MaxPerUserInstancesExceeded},
            { SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded, CommonResource.MaxPerMachineInstancesExceeded},
            { SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded, CommonResource.MaxPerEntitlementInstancesExceeded},
            { SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable, CommonResource.UnavailableAppProtectedDesktop},
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInProgress, CommonResource.RestartInProgress},
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInvalidState, CommonResource.RestartFailed},
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartGeneralFailure, CommonResource.RestartFailed},
            { SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect, CommonResource.NoSessionToReconnect},
            { SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed, CommonResource.SpinUpFailed},
            { SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled, CommonResource.ResourceDisabled},
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail, CommonResource.LaunchFailed},
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralRestartFailure, CommonResource.GeneralRestartCWAError},
            { SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout, CommonResource.RequestTimeout},
            { SessionLaunchEvent.LaunchResult.CwaErrorNetworkError, CommonResource.NetworkError },
        };

        // Launch Result to component error code map EXTERNAL: communicable to admin and/or used in analytics

        private Dictionary<SessionLaunchEvent.LaunchResult, string> _launchResultErrorCodes = new Dictionary<SessionLaunchEvent.LaunchResult, string>
        {
            { SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid, "PRELAUNCH_ERR-10001" },
            { SessionLaunchEvent.LaunchResult.CouldNotContactStore, "PRELAUNCH_ERR-10002" },
            { SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig, "PRELAUNCH_ERR-10003" },
            { SessionLaunchEvent.LaunchResult.NotDownloaded, "PRELAUNCH_ERR-10004" },
            { SessionLaunchEvent.LaunchResult.AppRemoved, "PRELAUNCH_ERR-10005" },
            { SessionLaunchEvent.LaunchResult.ServerCertError, "PRELAUNCH_ERR-10006" },
            { SessionLaunchEvent.LaunchResult.AlreadyConnected, "PRELAUNCH_ERR-10007" },
            { SessionLaunchEvent.LaunchResult.DesktopUnavailable, "PRELAUNCH_ERR-10008" },
            { SessionLaunchEvent.LaunchResult.ServerLicensingError, "PRELAUNCH_ERR-10009" },
            { SessionLaunchEvent.LaunchResult.WinStationConnectFailure, "PRELAUNCH_ERR-10010" },
            { SessionLaunchEvent.LaunchResult.ResourceDisabled, "PRELAUNCH_ERR-10011" },
            { SessionLaunchEvent.LaunchResult.SiteInMaintenance, "PRELAUNCH_ERR-10012" },
            { SessionLaunchEvent.LaunchResult.LimitCountExceeded, "PRELAUNCH_ERR-10013" },
            { SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile, "PRELAUNCH_ERR-10014" },
            { SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile, "PRELAUNCH_ERR-10015" },
            { SessionLaunchEvent.LaunchResult.AppFailedToLaunch, "PRELAUNCH_ERR-10016" },
            { SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch, "PRELAUNCH_ERR-10017" },
            { SessionLaunchEvent.LaunchResult.NoSuitableClient, "PRELAUNCH_ERR-10018" },
            { SessionLaunchEvent.LaunchResult.CancelledByUser, "PRELAUNCH_ERR-10019" },
            { SessionLaunchEvent.LaunchResult.LaunchFailed, "PRELAUNCH_ERR-10020" },
            { SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi, "PRELAUNCH_ERR-10021" },
            { SessionLaunchEvent.LaunchResult.GetICAFileError, "PRELAUNCH_ERR-10024" },
            { SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive, "PRELAUNCH_ERR-10025" },
            { SessionLaunchEvent.LaunchResult.CCMInitFailed, "PRELAUNCH_ERR-10026" },
            { SessionLaunchEvent.LaunchResult.CCMLoadFailed, "PRELAUNCH_ERR-10027" },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting, "PRELAUNCH_ERR-10028" },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed, "PRELAUNCH_ERR-10029" },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam, "PRELAUNCH_ERR-10030" },
            { SessionLaunchEvent.LaunchResult.CCMError, "PRELAUNCH_ERR-10031" },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda, "PRELAUNCH_ERR-10032" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed, "PRELAUNCH_ERR-10033" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded, "PRELAUNCH_ERR-10034" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported, "PRELAUNCH_ERR-10035" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch, "PRELAUNCH_ERR-10036" },
            { SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded, "PRELAUNCH_ERR-10037" },
            { SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded, "PRELAUNCH_ERR-10038" },
            { SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded, "PRELAUNCH_ERR-10039" },
            { SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded, "PRELAUNCH_ERR-10040" },
            { SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable, "PRELAUNCH_ERR-10041" },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInProgress, "PRELAUNCH_ERR-10042" },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInvalidState, "PRELAUNCH_ERR-10043" },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartGeneralFailure, "PRELAUNCH_ERR-10044" },
            { SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled, "PRELAUNCH_ERR-10045" },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail, "PRELAUNCH_ERR-10046" },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect, "PRELAUNCH_ERR-10047" },
            { SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed, "PRELAUNCH_ERR-10048" },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralRestartFailure, "PRELAUNCH_ERR-10049" },
            { SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout, "PRELAUNCH_ERR-10050" },
            { SessionLaunchEvent.LaunchResult.CwaErrorNetworkError, "PRELAUNCH_ERR-10051" }
        };

        /// <summary>
        /// Holds codes for string-named errors that have no LaunchResult member. The keys are
        /// lowercase because GetErrorCode(string) lowercases its argument before the lookup, so
        /// "NoCWA" and "nocwa" find the same entry. PRELAUNCH_ERR-10024 also appears in the
        /// result-keyed table, as the code for GetICAFileError.
        /// </summary>
        private Dictionary<string, string> _errorCodes = new Dictionary<string, string>
        {
            { "noclientinstalled", "PRELAUNCH_ERR-10022" },
            { "nocwa", "PRELAUNCH_ERR-10023" },
            { "icafileretrieveerrorreconnection", "PRELAUNCH_ERR-10024" }
        };

        // Cancellation Reason for Launch Results
        private Dictionary<SessionLaunchEvent.LaunchResult, string> _cancellationReasonErrorMessageMap = new Dictionary<SessionLaunchEvent.LaunchResult, string>
        {
            { SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid, "Valid credentials are unavailable." },
            { SessionLaunchEvent.LaunchResult.CouldNotContactStore, "There was an issue contacting the store."},
            { SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig, "Store configuration could not be found" },
            { SessionLaunchEvent.LaunchResult.NotDownloaded, "Failed to download resource."},
            { SessionLaunchEvent.LaunchResult.ServerCertError, "Error with the server certificate" },
            { SessionLaunchEvent.LaunchResult.AlreadyConnected, "You are already connected to this resource." },
            { SessionLaunchEvent.LaunchResult.DesktopUnavailable, "Resource is unavailable currently"},
            { SessionLaunchEvent.LaunchResult.ServerLicensingError, $"The server does not have a required license." },
            { SessionLaunchEvent.LaunchResult.WinStationConnectFailure, "Unable to connect to the session." },
            { SessionLaunchEvent.LaunchResult.ResourceDisabled, "This resource has been disabled." },
            { SessionLaunchEvent.LaunchResult.SiteInMaintenance, "This resource is in maintenance mode." },
            { SessionLaunchEvent.LaunchResult.LimitCountExceeded, "The maximum number of sessions has been exceeded." },
            { SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile, "Failed to start ICA file." },
            { SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile, "Failed to download ICA file" },
            { SessionLaunchEvent.LaunchResult.AppFailedToLaunch, "Failed to start the resource" },
            { SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch, "User canceled Obrotro Workspace authentication."},
            { SessionLaunchEvent.LaunchResult.LaunchFailed, "Failed to start the resource" },
            { SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi, "User canceled resource launch"},
            { SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive, "Resource was removed by your administrator."},
            { SessionLaunchEvent.LaunchResult.AppRemoved, "Resource was removed or disabled by your administrator." },
            { SessionLaunchEvent.LaunchResult.GetICAFileError, "Failed to retrieve ICA file for reconnection." },
            { SessionLaunchEvent.LaunchResult.CCMInitFailed, "Unable to launch the resource because the Connection Manager failed to initialize." },
            { SessionLaunchEvent.LaunchResult.CCMLoadFailed, "Unable to launch the resource because the Connection Manager failed to load." },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting, "Unable to launch the resource because exit Obrotro Workspace is in progress" },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed, "Unable to parse the ICA file." },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam, "Unable to launch the resource due to incorrect  ICA parameters" },
            { SessionLaunchEvent.LaunchResult.CCMError, "Unable to launch the resource due to a Connection Manager error." },
            { SessionLaunchEvent.LaunchResult.NoSuitableClient, "No suitable client software is installed to launch this resource." },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda, "Error communicating with VDA." },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed, "Error while trying to communicate with ICA protocol stack" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded, "Resource is already in use" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported, "Credentials for storefront and VDA configuration does not match" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch, "Protocol mismatch error" },
            { SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded, "Maximum total instances exceeded for the resource."},
            { SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded, "Maximum per user instances exceeded for the resource." },
            { SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded, "Maximum per machine instances exceeded for the resource." },
            { SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded, "Maximum per entitlement instances exceeded for the resource." },
            { SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable, "App Protection required to open resource." },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInProgress, "Restart in progress." },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInvalidState, "Restart failed." },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartGeneralFailure, "Restart failed." },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect, "Unable to reconnect to session." },
            { SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed, "Unable to power on VDA for session launch." },
            { SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled, "Resource was disabled by your administrator." },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail, "General error that cannot be further specified." },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralRestartFailure, "An unknown error occurred while trying to restart Obrotro Workspace app."},
            { SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout, "The network request timed out." },
            { SessionLaunchEvent.LaunchResult.CwaErrorNetworkError, "A network error occurred while connecting to the server." }
        };

        // Recommendation resource keys for the Launch Results
        private Dictionary<SessionLaunchEvent.LaunchResult, string> _recommendationResourceKeyMap = new Dictionary<SessionLaunchEvent.LaunchResult, string>
        {
            { SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid, "RecommendationRelogin" },
            { SessionLaunchEvent.LaunchResult.CouldNotContactStore, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig, "RecommendationAddStoreAgain" },
            { SessionLaunchEvent.LaunchResult.NotDownloaded, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.ServerCertError, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.AlreadyConnected, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.DesktopUnavailable, "RecommendationTryLater" },
            { SessionLaunchEvent.LaunchResult.ServerLicensingError, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.WinStationConnectFailure, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.ResourceDisabled, "RecommendationRefreshOrRelogin" },
            { SessionLaunchEvent.LaunchResult.SiteInMaintenance, "RecommendationWorkstationInMaintenance" },
            { SessionLaunchEvent.LaunchResult.LimitCountExceeded, "RecommendationTryLater" },
            { SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.GetICAFileError, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.AppFailedToLaunch, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch, "RecommendationTokenExpiry" },
            { SessionLaunchEvent.LaunchResult.LaunchFailed, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive, "RecommendationRefreshOrRelogin" },
            { SessionLaunchEvent.LaunchResult.AppRemoved, "RecommendationRefreshOrRelogin" },
            { SessionLaunchEvent.LaunchResult.CCMInitFailed, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.CCMLoadFailed, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.CCMError, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.NoSuitableClient, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda, "RecommendationTryLater" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed, "RecommendationTryLater" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded, "RecommendationWaitAWhile" },
            { SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded, "RecommendationWaitAWhile" },
            { SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded, "RecommendationWaitAWhile" },
            { SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded, "RecommendationWaitAWhile" },
            { SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInProgress, "RecommendationWaitAWhile" },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInvalidState, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartGeneralFailure, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed, "RecommendationLaunchResource" },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect, "RecommendationLaunchResource" },
            { SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled, "RecommendationRefreshOrRelogin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail, "RecommendationContactAdmin" },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralRestartFailure, "RecommendationReopenCWA" },
            { SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout, "RecommendationTryLater" },
            { SessionLaunchEvent.LaunchResult.CwaErrorNetworkError, "RecommendationCheckNetwork" }
        };

        /// <summary>
        /// GetRecommendation is the only method that uses this mapper, and only for results that
        /// have a Storefront component code. Any exception it throws is caught there, and the local
        /// recommendation map is used instead.
        /// </summary>
        private readonly IErrorMapper _errorMapper = new ErrorMapper();

        // Remedy map for the Launch Results
        private Dictionary<SessionLaunchEvent.LaunchResult, string> _remedyMap = new Dictionary<SessionLaunchEvent.LaunchResult, string>
        {
            { SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.CouldNotContactStore, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.NotDownloaded, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.ServerCertError, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.AlreadyConnected, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.DesktopUnavailable, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.ServerLicensingError, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.WinStationConnectFailure, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.ResourceDisabled, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.SiteInMaintenance, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.LimitCountExceeded, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.GetICAFileError, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.AppFailedToLaunch, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.LaunchFailed, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.AppRemoved, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CCMInitFailed, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.CCMLoadFailed, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.CCMError, RemedyType.RestartCWA.ToString() },
            { SessionLaunchEvent.LaunchResult.NoSuitableClient, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda, RemedyType.RestartVDA.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed, RemedyType.RestartVDA.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded, RemedyType.RestartVDA.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch, RemedyType.RestartVDA.ToString() },
            { SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInProgress, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartInvalidState, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorRestartGeneralFailure, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed, RemedyType.RestartVDA.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralRestartFailure, RemedyType.None.ToString()},
            { SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout, RemedyType.None.ToString() },
            { SessionLaunchEvent.LaunchResult.CwaErrorNetworkError, RemedyType.None.ToString() }
        };

        /// <summary>
        /// Maps a transaction id to the raw CCM error code. SetCCMErrorCodeForTheTransactionId
        /// writes it, which GetCCMExceptiontoLaunchResult calls for codes in CCMErrorCodes.
        /// GetCCMErrorCode reads it while building a CCMError display. An entry stays until
        /// ClearCCMErrorCodeForTheTransactionId is called with a result list that contains
        /// CCMError. A null transaction id makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public Dictionary<string, int> transactionIdErrorCodeMap = new Dictionary<string, int>();

        /// <summary>
        /// Maps a transaction id to an extended comms error code string.
        /// SetCommsErrorCodeForTheTransactionId writes it, and GetExtendedErrorCode reads it to
        /// decorate the CwaErrorNetworkError and LaunchFailed displays.
        /// ClearCommsErrorCodeForTheTransactionId removes it only for certain results, so an entry
        /// can outlive a launch whose results do not include them.
        /// </summary>
        public Dictionary<string, string> transactionIdCommsErrorCodeMap = new Dictionary<string, string>();
        /// <summary>
        /// Private, so Instance is the only way to get a handler. The dictionaries above are built
        /// here, through their initializers.
        /// </summary>
        private LaunchErrorHandler()
        {
        }

        /// <summary>
        /// Creates the handler lazily. The first read runs every instance field initializer,
        /// including the CommonResource reads in the message map.
        /// </summary>
        public static LaunchErrorHandler Instance
        {
            get
            {
                // The null check makes later reads return the stored object instead of building
                // new tables, so state written through one reference is seen through every other.
                if (_instance == null)
                {
                    _instance = new LaunchErrorHandler();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Static, unlike the other maps. It lists the results that AppendErrorResult reports under
        /// the "Storefront" component, with this string as the ComponentErrorCode. The same string
        /// is the lookup key given to _errorMapper in GetRecommendation. A result absent from this
        /// map, such as CCMInitFailed, keeps the "Prelaunch" component name and reuses its full
        /// PRELAUNCH error code as the component code.
        /// </summary>
        private static readonly Dictionary<SessionLaunchEvent.LaunchResult, string> _storeFrontComponentErrorCodeMap = new()
        {
            { SessionLaunchEvent.LaunchResult.DesktopUnavailable, "UnavailableDesktop" },
            { SessionLaunchEvent.LaunchResult.ServerLicensingError, "NotLicensed" },
            { SessionLaunchEvent.LaunchResult.WinStationConnectFailure, "CouldNotConnectToWorkstation" },
            { SessionLaunchEvent.LaunchResult.ResourceDisabled, "ResourceDisabled" },
            { SessionLaunchEvent.LaunchResult.SiteInMaintenance, "WorkstationInMaintenance" },
            { SessionLaunchEvent.LaunchResult.LimitCountExceeded, "session-limit-reached" },
            { SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive, "ResourceNotFound" },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda, "no-connection-to-vda" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed, "prepare-result-failed" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded, "prepare-result-overloaded" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported, "prepare-result-credentials-type-not-supported" },
            { SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch, "prepare-result-protocol-mismatch" },
            { SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded, "max-total-instances-exceeded" },
            { SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded, "max-per-user-instances-exceeded" },
            { SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded, "max-per-machine-instances-exceeded" },
            { SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded, "max-per-entitlement-instances-exceeded" },
            { SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable, "UnavailableAppProtectedDesktop" },
            { SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled, "application-disabled" },
            { SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail, "general-fail" },
            { SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect, "no-session-to-reconnect" },
            { SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed, "spin-up-failed" }
        };

        // To display the error screen
        private ErrorDisplayInfo GetErrorDisplayInfo(List<SessionLaunchEvent.LaunchResult> launchResults,
                string transactionId,
                IResource optResource,
                IProvider store)
        {
            // These defaults survive when no branch overwrites them: in the final else, and for
            // LaunchFailed when no extended code is stored. Recommendation and Remedy are looked
            // up from the LaunchFailed entries here. If either map lost its LaunchFailed key,
            // building the defaults would throw before any branch runs. PRELAUNCH_ERR-10000
            // appears only in these defaults, not in the code table.
            ErrorDisplayInfo info = new ErrorDisplayInfo
            {
                ErrorMessage = CommonResource.LaunchFailed,
                ErrorTitle = string.Empty,
                ErrorCode = "LaunchFailed:PRELAUNCH_ERR-10000",
                CancellationReason = "launch-cancellation-other",
                CancellationReasonText = _cancellationReasonErrorMessageMap[SessionLaunchEvent.LaunchResult.LaunchFailed],
                Recommendation = ResolveRecommendation(SessionLaunchEvent.LaunchResult.LaunchFailed, CommonResource.Culture),
                Remedy = _remedyMap[SessionLaunchEvent.LaunchResult.LaunchFailed],
                ErrorComponentName = "Prelaunch",
                ComponentErrorCode = "PRELAUNCH_ERR-10000"
            };

            // The branches are tested in this fixed order and only the first match is used, so the
            // order sets the priority when a list holds several results. For example,
            // [LaunchFailed, ServerCertError] is shown as ServerCertError, because that test comes
            // long before the LaunchFailed one. Each test is a linear Contains over the list, and
            // launchResults must be non-null.
            if (launchResults.Contains(SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CouldNotContactStore) && store != null)
            {
                // CouldNotContactStore is chosen only when a store object was passed. With a null
                // store this test fails, and the chain moves on to later results or, if none
                // match, the defaults in the final else.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CouldNotContactStore);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.NotDownloaded) && launchResults.Count == 1)
            {
                // NotDownloaded is chosen only when it is the sole result. A list such as
                // [NotDownloaded, DesktopUnavailable] skips this branch and is shown as
                // DesktopUnavailable by a later test.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.NotDownloaded);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ServerCertError))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.ServerCertError);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.AlreadyConnected))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.AlreadyConnected);
                // The AlreadyConnected message is a format string. AppendErrorResult must run
                // first so that ErrorMessage holds that text before the resource name fills its
                // placeholder. With a null optResource, string.Format receives a null argument and
                // writes an empty string in its place.
                info.ErrorMessage = string.Format(info.ErrorMessage, optResource?.FriendlyName);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.DesktopUnavailable))
            {
                // Like every AppendErrorResult branch, this replaces the code, message,
                // cancellation text, recommendation and remedy together. Because
                // DesktopUnavailable is in the Storefront map, it also gets the "Storefront"
                // component and its component code.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.DesktopUnavailable);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ServerLicensingError))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.ServerLicensingError);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.WinStationConnectFailure))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.WinStationConnectFailure);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ResourceDisabled))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.ResourceDisabled);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.SiteInMaintenance))
            {
                // Titles are set only for SiteInMaintenance, LimitCountExceeded, the two
                // launch-file results and UserCancelledFailedToLaunch. Every other branch leaves
                // ErrorTitle as the empty default.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.SiteInMaintenance, errorTitle: CommonResource.WorkstationInMaintenanceTitle);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LimitCountExceeded))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.LimitCountExceeded, errorTitle: CommonResource.SessionExceededTitle);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile, errorTitle: CommonResource.LaunchFailedTitle);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile, errorTitle: CommonResource.LaunchFailedTitle);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.AppFailedToLaunch))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.AppFailedToLaunch);
                // Besides filling the info the usual way, this branch writes a trace line,
                // matching the same trace in ConvertLaunchResultToErrorMessage.
                Tracer.Misc.Trace("Cannot start app due to resource error");
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch))
            {
                // This is the only branch that replaces the default cancellation reason, here with
                // "user-cancellation". DisplayLaunchError sends its store cancel event only for
                // "launch-cancellation-other", so no such event is sent for this result.
                AppendErrorResult(
                    SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch,
                    errorTitle: CommonResource.AuthCancelTitle,
                    cancellationReason: "user-cancellation");
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive))
            {
                // ResourceInvalidOrNotFoundLive is in the Storefront map and gets a component code
                // there, while AppRemoved just below is not, so it keeps the "Prelaunch"
                // component.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.AppRemoved))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.AppRemoved);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.GetICAFileError))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.GetICAFileError);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CCMInitFailed))
            {
                // CCMInitFailed comes from GetCCMExceptiontoLaunchResult for one specific raw
                // code. It has no Storefront entry, so its component code is its own full error
                // code.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CCMInitFailed);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CCMLoadFailed))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CCMLoadFailed);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam))
            {
                // The three LaunchInitiateFailed results are tested in this order. The order only
                // decides the outcome when a list holds more than one of them, because
                // GetCCMExceptiontoLaunchResult yields one result per exception.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.NoSuitableClient))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.NoSuitableClient);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda))
            {
                // The comms results from here down mostly carry Storefront component codes. The
                // ones without an entry, CommsErrorRestartInProgress,
                // CommsErrorRestartInvalidState, CommsErrorRestartGeneralFailure and
                // CommsErrorGeneralRestartFailure, keep "Prelaunch".
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorNoConnectionToVda);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorRestartInProgress))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorRestartInProgress);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorRestartInvalidState))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorRestartInvalidState);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorRestartGeneralFailure))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorRestartGeneralFailure);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorGeneralRestartFailure))
            {
                // CommsErrorGeneralRestartFailure is tested before the Storefront-coded
                // CommsErrorApplicationDisabled. A list holding both therefore reports under
                // "Prelaunch".
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorGeneralRestartFailure);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed))
            {
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout))
            {
                // The timeout branch does not read the stored comms code, although
                // ClearCommsErrorCodeForTheTransactionId still removes that code for this result.
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout);
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CwaErrorNetworkError))
            {
                // Reads any extended comms code stored for this transaction. An empty string means
                // none is stored, and then the plain values from AppendErrorResult stay.
                string extendErrorCode = GetExtendedErrorCode(transactionId);
                AppendErrorResult(SessionLaunchEvent.LaunchResult.CwaErrorNetworkError);
                if (!string.IsNullOrEmpty(extendErrorCode))
                {
                    info.ErrorMessage += "\n(Error code: " + extendErrorCode + ")";
                    // A stored code of "12", for example, gives the ErrorCode
                    // "CwaErrorNetworkError:PRELAUNCH_ERR-10051.12". ComponentErrorCode was copied
                    // inside AppendErrorResult before this line, so it keeps the code without the
                    // extension.
                    info.ErrorCode = GetErrorCode(
                                         SessionLaunchEvent.LaunchResult.CwaErrorNetworkError)
                                     + "." + extendErrorCode;
                }
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CCMError))
            {
                // CCMError is filled by hand instead of through AppendErrorResult so that the
                // stored CCM code can be added. A stored 65530 gives
                // "CCMError:PRELAUNCH_ERR-10031.65530". With nothing stored, GetCCMErrorCode
                // returns the full CouldNotCreateLaunchFile code string, and that whole string is
                // appended after the dot.
                string ccmErrorCode = GetCCMErrorCode(transactionId);
                info.ErrorCode = GetErrorCode(SessionLaunchEvent.LaunchResult.CCMError) + "." + ccmErrorCode;
                info.ErrorMessage = _launchResultErrorMessageMap[SessionLaunchEvent.LaunchResult.CCMError] + "\n(Error code:" + ccmErrorCode + ")";
                info.CancellationReasonText = _cancellationReasonErrorMessageMap[SessionLaunchEvent.LaunchResult.CCMError];
                info.Recommendation = ResolveRecommendation(SessionLaunchEvent.LaunchResult.CCMError, CommonResource.Culture);
                // ComponentErrorCode equals the extended ErrorCode here. ErrorComponentName is
                // never touched in this branch, so it stays "Prelaunch" from the defaults.
                info.ComponentErrorCode = info.ErrorCode;
                info.Remedy = _remedyMap[SessionLaunchEvent.LaunchResult.CCMError];
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LaunchFailed))
            {
                // LaunchFailed changes the info only when an extended comms code exists. Otherwise
                // the defaults stay, including the PRELAUNCH_ERR-10000 code instead of
                // LaunchFailed's own table code.
                string extendedErrorCode = GetExtendedErrorCode(transactionId);
                if (!string.IsNullOrEmpty(extendedErrorCode))
                {
                    info.ErrorMessage = _launchResultErrorMessageMap[SessionLaunchEvent.LaunchResult.LaunchFailed] + "\n(Error code : " + extendedErrorCode + ")";
                    // The extension goes in parentheses here, not after a dot as in the network
                    // branch. A stored "12" gives "LaunchFailed:PRELAUNCH_ERR-10020(12)", while
                    // ComponentErrorCode keeps the default PRELAUNCH_ERR-10000.
                    info.ErrorCode = GetErrorCode(SessionLaunchEvent.LaunchResult.LaunchFailed) + "(" + extendedErrorCode + ")";
                }
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi))
            {
                // Returning null tells DisplayLaunchError that the user cancelled from the launch
                // UI. That caller then only logs and returns, so nothing is shown or sent to the
                // store. An earlier match in the chain still wins over this result.
                return null;
            }
            else
            {
                // This branch is reached when no listed result is present. That includes an empty
                // list, CouldNotContactStore with a null store, and CancelledByUser, which has a
                // code but no branch here. An analytics event is sent, and the defaults are
                // returned unchanged.
                AnalyticsEventSender.Instance.SendLaunchFailureEventsToGA(null, "Cannot start app. Launch Failed");
            }

            return info;

            // Copies the per-result values into the captured info, so it may only run after info
            // is created. The result needs entries in the code, message, cancellation-text and
            // remedy maps, or direct indexing throws KeyNotFoundException. A missing
            // recommendation key only yields an empty string.
            void AppendErrorResult(
                SessionLaunchEvent.LaunchResult result,
                string errorTitle = null,
                string cancellationReason = null,
                string componentErrorCode = null,
                string errorComponentName = null)
            {
                info.ErrorCode = GetErrorCode(result);
                info.ErrorMessage = _launchResultErrorMessageMap[result];
                info.CancellationReasonText = _cancellationReasonErrorMessageMap[result];
                info.Recommendation = ResolveRecommendation(result, CommonResource.Culture);
                // The ?? operators let explicit arguments win over the Storefront defaults. Every
                // call in this method passes at most errorTitle and cancellationReason, so a
                // mapped result always gets "Storefront" and its map string.
                if (_storeFrontComponentErrorCodeMap.TryGetValue(result, out string sfCode))
                {
                    errorComponentName = errorComponentName ?? StoreFrontComponentName;
                    componentErrorCode = componentErrorCode ?? sfCode;
                }
                // An unmapped result falls back to the full ErrorCode and the current component
                // name. CCMInitFailed, for example, ends with ComponentErrorCode
                // "CCMInitFailed:PRELAUNCH_ERR-10026" and ErrorComponentName "Prelaunch".
                info.ComponentErrorCode = componentErrorCode ?? info.ErrorCode;
                info.ErrorComponentName = errorComponentName ?? info.ErrorComponentName;
                info.Remedy = _remedyMap[result];
                // Null means keep the current value, which is the default empty title or the
                // default reason. Each branch calls this function at most once, so a value is
                // never inherited from another result.
                if (errorTitle != null)
                {
                    info.ErrorTitle = errorTitle;
                }
                if (cancellationReason != null)
                {
                    info.CancellationReason = cancellationReason;
                }
            }
        }

        // To display the system message
        public void DisplayLaunchError(List<SessionLaunchEvent.LaunchResult> launchResults,
            string transactionId,
            IResource optResource,
            IProvider store,
            bool showToast = true)
        {
            // Builds the info before anything is shown. A null info comes only from the
            // LaunchCancelledByAOLaunchUi branch, and only when no earlier result in the list
            // matched first.
            ErrorDisplayInfo info = GetErrorDisplayInfo(launchResults, transactionId, optResource, store);
            if (info == null)
            {
                // Logs the cancellation under the resource's friendly name and returns before any
                // LaunchProgressUI or store call.
                Tracer.Launch.AOLogUserActivityFatal($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} Launch cancelled for the resource: {optResource.FriendlyName}.");
                return;
            }
            // When showToast is true, the store cancel event, the LaunchProgressUI notifications
            // and a log line are issued. When it is false, the info is packed into a delimited
            // string and JSON context for the transaction instead.
            if (showToast)
            {
                // Only the default reason, "launch-cancellation-other", reaches the store
                // callback, compared without regard to case. "user-cancellation" skips it.
                if (info.CancellationReason.Equals("launch-cancellation-other", StringComparison.OrdinalIgnoreCase))
                {
                    // The callback also needs a LaunchCancelUrl whose string form is non-empty
                    // and, through the ?. operator, a non-null store. Otherwise the cancel event
                    // is silently not sent.
                    if (optResource?.LaunchCancelUrl != null && !string.IsNullOrEmpty(optResource.LaunchCancelUrl.ToString()))
                    {
                        store?.SendCancelOrErrorEventToStorefront(transactionId, optResource.LaunchCancelUrl.ToString(), info.CancellationReason, info.CancellationReasonText);
                    }
                }
                // The Set calls store the recommendation, remedy, component name and component
                // code under transactionId before NotifyLaunchError is called with the message,
                // title, code and store URL for that same transaction.
                LaunchProgressUI.SetRemedyAndRecommendationForTheError(transactionId, info.Recommendation, info.Remedy);
                LaunchProgressUI.SetErrorComponentNameAndErrorCodeForTheError(transactionId, info.ErrorComponentName, info.ComponentErrorCode);
                // store?.ConfigURL passes null when no store was given. The resource name comes
                // from optResource, which this path dereferences directly.
                LaunchProgressUI.NotifyLaunchError(transactionId, info.ErrorMessage, optResource.FriendlyName, info.ErrorTitle, info.ErrorCode, store?.ConfigURL);
                Tracer.Launch.AOLogUserActivityFatal($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} Failed to launch resource : {optResource.FriendlyName}. {info.ErrorMessage} ");
            }
            else
            {
                //Note: We don't track analytics here for toast and toast errorcodesfor them.
                string errorCode = $"{info.ErrorCode}|{info.ErrorMessage}|{info.ErrorTitle}|{info.Recommendation}|{info.Remedy}|{info.ErrorComponentName}|{info.ComponentErrorCode}";
                // Starts with a capacity of 260 and is handed to GetCurrentGatewayforStore.
                // Whatever text it holds afterwards is serialized below as CurrentcwaExePath.
                StringBuilder cwaExePath = new StringBuilder(260);

                AppReceiver.GetCurrentGatewayforStore(store?.ConfigURL, cwaExePath);
                // Serializes an anonymous object as extra context. A null or empty sync time or
                // sync status becomes "Not available". GetClSyncLastSuccessTime is called a second
                // time when the first call returned a value.
                string extendedErrorCodeInfo = JsonSerializer.Serialize(new
                {
                    ConfigUrl = store?.ConfigURL,
                    CurrentcwaExePath = cwaExePath.ToString(),
                    LastClSyncCycleSuccessTime = string.IsNullOrEmpty(store?.GetClSyncLastSuccessTime()) ? "Not available" : store?.GetClSyncLastSuccessTime(),
                    LastClSyncCycleCompletedStatus = string.IsNullOrEmpty(store?.LastClSyncCycleCompletedStatus) ? "Not available" : store?.LastClSyncCycleCompletedStatus
                });
                // The errorCode string joins seven fields with '|' in a fixed order: code,
                // message, title, recommendation, remedy, component name and component code.
                // Anything that splits it relies on that order.
                LaunchProgressUI.SetLaunchErrorCode(transactionId, errorCode, extendedErrorCodeInfo);
            }
        }

        /// <summary>
        /// Builds a plain message from the same kind of first-match chain as GetErrorDisplayInfo,
        /// but with fewer results and a different order. SiteInMaintenance and LimitCountExceeded
        /// are tested before ResourceDisabled here and after it there, so [ResourceDisabled,
        /// SiteInMaintenance] gives different texts in the two methods. transactionIdMsg is
        /// appended unchanged to every message.
        /// </summary>
        public string ConvertLaunchResultToErrorMessage(List<SessionLaunchEvent.LaunchResult> launchResults,
            string transactionIdMsg,
            IProvider store,
            string resourceName)
        {
            string errorMessage = string.Empty;
            if (launchResults.Contains(SessionLaunchEvent.LaunchResult.StoreConfigMissingOrInvalid))
            {
                // The texts come straight from CommonResource at call time, not from
                // _launchResultErrorMessageMap. Editing that map does not change this method's
                // output.
                errorMessage = CommonResource.NoCredentialsSupplied + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CouldNotContactStore) && store != null)
            {
                // Unlike the display path, this adds the store's friendly name through the
                // FarmUnReachable format. The condition above guarantees that store is non-null
                // here.
                errorMessage = CommonResource.CouldNotStartApp + " " + string.Format(CommonResource.FarmUnReachable, store.FriendlyName) + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.UnableToRetrieveStoreConfig))
            {
                errorMessage = CommonResource.StoreNotFound + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.NotDownloaded) && launchResults.Count == 1)
            {
                // As in the display chain, NotDownloaded is used only when it is the single result
                // in the list.
                errorMessage = CommonResource.NotDownloaded + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ServerCertError))
            {
                errorMessage = CommonResource.LaunchFailedCertificate + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.AlreadyConnected))
            {
                // resourceName fills the placeholder in LaunchCurrentDesktop. A null name is
                // formatted as an empty string.
                errorMessage = string.Format(CommonResource.LaunchCurrentDesktop, resourceName) + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.DesktopUnavailable))
            {
                errorMessage = CommonResource.UnavailableDesktop + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ServerLicensingError))
            {
                errorMessage = CommonResource.NotLicensed + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.WinStationConnectFailure))
            {
                errorMessage = CommonResource.CouldNotConnectToWorkstation + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.SiteInMaintenance))
            {
                errorMessage = CommonResource.WorkstationInMaintenance + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LimitCountExceeded))
            {
                errorMessage = CommonResource.SessionExceeded + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ResourceDisabled))
            {
                errorMessage = CommonResource.ResourceDisabled + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile))
            {
                errorMessage = CommonResource.ICAFileLaunchFail + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CouldNotGetLaunchFile))
            {
                errorMessage = CommonResource.ICAFileRetrieveError + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.AppFailedToLaunch))
            {
                errorMessage = CommonResource.LaunchFailed + transactionIdMsg;
                Tracer.Misc.Trace("Cannot start app due to resource error");
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi) ||
                launchResults.Contains(SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch))
            {
                // Both cancellation results share one message here. GetErrorDisplayInfo, by
                // contrast, returns null for LaunchCancelledByAOLaunchUi and gives
                // UserCancelledFailedToLaunch its own title and reason.
                errorMessage = CommonResource.LaunchFailedUserCancel + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive))
            {
                errorMessage = CommonResource.ResourceNotFound + transactionIdMsg;
            }
            else if (launchResults.Contains(SessionLaunchEvent.LaunchResult.CwaErrorNetworkError))
            {
                // CwaErrorNetworkError gets its own text, but without the extended comms code that
                // the display path adds.
                errorMessage = CommonResource.NetworkError + transactionIdMsg;
            }
            else
            {
                // Any result without a branch, including the CCM, comms, restart and timeout
                // results, gets the generic LaunchFailed text and an analytics event.
                errorMessage = CommonResource.LaunchFailed + transactionIdMsg;
                AnalyticsEventSender.Instance.SendLaunchFailureEventsToGA(null, "Cannot start app. Launch Failed");
            }
            return errorMessage;
        }

        // Error code for the Critical errors
        public string GetErrorCode(string result)
        {
            // Keeps the caller's casing in the prefix: "NoCWA" gives "NoCWA:PRELAUNCH_ERR-10023".
            // A key not in _errorCodes throws KeyNotFoundException, and a null argument throws
            // from ToLowerInvariant.
            return result + ":" + _errorCodes[result.ToLowerInvariant()];
        }

        private string GetErrorCode(SessionLaunchEvent.LaunchResult result)
        {
            // Uses the enum member name as the prefix, so CCMError gives
            // "CCMError:PRELAUNCH_ERR-10031". A result without an entry in the code table throws
            // KeyNotFoundException. This method is private, while the public overload above takes
            // a string.
            return $"{result}:{_launchResultErrorCodes[result]}";
        }

        public string GetCCMErrorCode(string transactionId)
        {
            // A stored code is returned as decimal text, so 65530 gives "65530". With no entry,
            // the whole "CouldNotCreateLaunchFile:PRELAUNCH_ERR-10014" code string comes back
            // instead of a number.
            if (transactionIdErrorCodeMap != null && transactionIdErrorCodeMap.ContainsKey(transactionId))
            {
                return transactionIdErrorCodeMap[transactionId].ToString();
            }

            return GetErrorCode(SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile);
        }

        public void SetCCMErrorCodeForTheTransactionId(string transactionId, int errorCode)
        {
            // Overwrites an existing entry or adds a new one, so the code set last for a
            // transaction replaces any earlier one.
            if (transactionIdErrorCodeMap != null && transactionIdErrorCodeMap.ContainsKey(transactionId))
            {
                transactionIdErrorCodeMap[transactionId] = errorCode;
            }
            else
            {
                transactionIdErrorCodeMap.TryAdd(transactionId, errorCode);
            }
        }

        public void ClearCCMErrorCodeForTheTransactionId(List<SessionLaunchEvent.LaunchResult> launchresult, string transactionId)
        {
            // The entry is removed only when the results include CCMError. For any other result a
            // stored code stays, and a later CCMError display for the same transaction id would
            // read it.
            if (launchresult.Contains(SessionLaunchEvent.LaunchResult.CCMError))
            {
                if (transactionIdErrorCodeMap != null && transactionIdErrorCodeMap.ContainsKey(transactionId))
                {
                    transactionIdErrorCodeMap.Remove(transactionId);
                }
            }
        }

        public string GetcancellationReasonErrorMessage(SessionLaunchEvent.LaunchResult result)
        {
            // Indexes directly, so a result without cancellation text, such as CancelledByUser,
            // throws KeyNotFoundException.
            return _cancellationReasonErrorMessageMap[result];
        }

        public SessionLaunchEvent.LaunchResult GetCommsErrorToLaunchResult(bool isLaunchUICancelled, CommsError ce)
        {
            // Logs the comms error, then picks one result by a fixed priority. The launch-UI
            // cancel flag comes first, then the cancelled, certificate and could-not-contact-store
            // flags on ce, then FailureType is matched against one ErrorType after another. A flag
            // always outranks FailureType: a certificate error whose FailureType is AppRemoved
            // still returns ServerCertError.
            Tracer.Launch.CallCompletedWithError(ce, "Got Comms Error");
            SessionLaunchEvent.LaunchResult error;

            // The UI flag outranks everything in ce. It yields LaunchCancelledByAOLaunchUi, which
            // GetErrorDisplayInfo turns into a null info with no error screen.
            if (isLaunchUICancelled)
            {
                Tracer.Launch.Trace("Launch cancelled by user");
                error = SessionLaunchEvent.LaunchResult.LaunchCancelledByAOLaunchUi;
            }
            else if (ce.WasCancelled)
            {
                // ce.WasCancelled leads to UserCancelledFailedToLaunch, which the display path
                // shows with the auth-cancel title and the "user-cancellation" reason.
                error = SessionLaunchEvent.LaunchResult.UserCancelledFailedToLaunch;
            }
            else if (ce.WasCertificateError)
            {
                error = SessionLaunchEvent.LaunchResult.ServerCertError;
            }
            else if (ce.ShowAsCouldNotContactStore)
            {
                // This result is later shown as a store-contact error only if the caller of
                // GetErrorDisplayInfo also passes a store.
                error = SessionLaunchEvent.LaunchResult.CouldNotContactStore;
            }
            else if (ErrorType.AppRemoved == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.AppRemoved;
            }
            else if (ErrorType.LimitCountExceeded == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.LimitCountExceeded;
            }
            else if (ce.FailureType == ErrorType.NotDownloaded)
            {
                // ErrorType.NotDownloaded maps to DesktopUnavailable, not to
                // LaunchResult.NotDownloaded, so the unavailable-desktop text and Storefront code
                // are used.
                error = SessionLaunchEvent.LaunchResult.DesktopUnavailable;
            }
            else if (ErrorType.NotLicensed == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.ServerLicensingError;
            }
            else if (ErrorType.UnableToContactSvc == ce.FailureType)
            {
                // UnableToContactSvc becomes WinStationConnectFailure, whose remedy in _remedyMap
                // is RestartCWA.
                error = SessionLaunchEvent.LaunchResult.WinStationConnectFailure;
            }
            else if (ErrorType.ServerAppRestricted == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.SiteInMaintenance;
            }
            else if (ErrorType.AppDisabled == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.ResourceDisabled;
            }
            else if (ErrorType.AppNotFound == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.ResourceInvalidOrNotFoundLive;
            }
            else if (ErrorType.COMMSMAXINSTANCESEXCEEDED_TOTAL == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.MaxTotalInstancesExceeded;
            }
            else if (ErrorType.COMMSMAXINSTANCESEXCEEDED_USER == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.MaxPerUserInstancesExceeded;
            }
            else if (ErrorType.COMMSMAXINSTANCESEXCEEDED_MACHINE == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.MaxPerMachineInstancesExceeded;
            }
            else if (ErrorType.COMMSMAXINSTANCESEXCEEDED_ENTITLEMENT == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.MaxPerEntitlementInstancesExceeded;
            }
            else if (ErrorType.COMMSPREPARERESULTFAILED == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultFailed;
            }
            else if (ErrorType.COMMSPREPARERESULTOVERLOAD == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultOverloaded;
            }
            else if (ErrorType.COMMSPREPARERESULTCREDSNOTSUPPORTED == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultCredsNotSupported;
            }
            else if (ErrorType.COMMSPREPARERESULTPROTOCOLMISMATCH == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorPrepareResultProtocolMismatch;
            }
            else if (ErrorType.AppProtectedDesktopAvailable == ce.FailureType)
            {
                // ErrorType.AppProtectedDesktopAvailable is the failure type that yields the
                // AppProtectedDesktopUnavailable result.
                error = SessionLaunchEvent.LaunchResult.AppProtectedDesktopUnavailable;
            }
            else if (ErrorType.CommsNoSessionToReconnect == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorNoSessionToReconnect;
            }
            else if (ErrorType.CommsSpinUpFailed == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorSpinUpFailed;
            }
            else if (ErrorType.CommsApplicationDisabled == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorApplicationDisabled;
            }
            else if (ErrorType.CommsGeneralFail == ce.FailureType)
            {
                error = SessionLaunchEvent.LaunchResult.CommsErrorGeneralFail;
            }
            else if (ErrorType.ConnectionTimeout == ce.FailureType)
            {
                // ConnectionTimeout becomes CwaErrorRequestTimeout, whose display does not read an
                // extended comms code.
                error = SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout;
            }
            else if (ErrorType.HttpConnectionError == ce.FailureType || ErrorType.NetworkError == ce.FailureType)
            {
                // HTTP connection errors and network errors share one result. Its display adds the
                // extended comms code for the transaction when one is stored.
                error = SessionLaunchEvent.LaunchResult.CwaErrorNetworkError;
            }
            else
            {
                // Any other FailureType becomes LaunchFailed. Its display uses the stored extended
                // comms code if there is one, and the generic defaults otherwise.
                error = SessionLaunchEvent.LaunchResult.LaunchFailed;
            }

            return error;
        }

        public void SetCommsErrorCodeForTheTransactionId(string transactionId, string errorCode)
        {
            // Same update-or-add rule as the CCM map: the latest code set for a transaction
            // replaces any earlier one.
            if (transactionIdCommsErrorCodeMap != null && transactionIdCommsErrorCodeMap.ContainsKey(transactionId))
            {
                transactionIdCommsErrorCodeMap[transactionId] = errorCode;
            }
            else
            {
                transactionIdCommsErrorCodeMap.TryAdd(transactionId, errorCode);
            }
        }

        public void ClearCommsErrorCodeForTheTransactionId(List<SessionLaunchEvent.LaunchResult> launchresult, string transactionId)
        {
            // Removes the code only for these three results. Of them, only LaunchFailed and
            // CwaErrorNetworkError read it while the display info is built.
            if (launchresult.Contains(SessionLaunchEvent.LaunchResult.LaunchFailed) ||
                launchresult.Contains(SessionLaunchEvent.LaunchResult.CwaErrorRequestTimeout) ||
                launchresult.Contains(SessionLaunchEvent.LaunchResult.CwaErrorNetworkError))
            {
                if (transactionIdCommsErrorCodeMap != null && transactionIdCommsErrorCodeMap.ContainsKey(transactionId))
                {
                    transactionIdCommsErrorCodeMap.Remove(transactionId);
                }
            }
        }

        public string GetExtendedErrorCode(string transactionId)
        {
            // Returns an empty string rather than null when nothing is stored, which is what the
            // IsNullOrEmpty checks in GetErrorDisplayInfo expect.
            if (transactionIdCommsErrorCodeMap != null && transactionIdCommsErrorCodeMap.ContainsKey(transactionId))
            {
                return transactionIdCommsErrorCodeMap[transactionId];
            }

            return string.Empty;
        }

        private string ResolveRecommendation(SessionLaunchEvent.LaunchResult result, CultureInfo culture)
        {
            // A two-step lookup: result to resource key, then key to localized text from
            // CommonResource.ResourceManager. A missing or blank key returns an empty string
            // instead of throwing.
            if (!_recommendationResourceKeyMap.TryGetValue(result, out string recommendationResourceKey) ||
                string.IsNullOrWhiteSpace(recommendationResourceKey))
            {
                return string.Empty;
            }

            // ResourceManager.GetString returns null for an unknown key, and that becomes an empty
            // string. A null culture makes it use the current UI culture.
            return CommonResource.ResourceManager.GetString(recommendationResourceKey, culture) ?? string.Empty;
        }

        public string GetRecommendation(SessionLaunchEvent.LaunchResult result, string transactionId)
        {
            // Uses three fallbacks in turn. First comes the mapper's message for results with a
            // Storefront code, then the local localized recommendation, then the LaunchFailed
            // recommendation. CCMError has no Storefront code, so the mapper is skipped and its
            // ReopenCWA text is used. CancelledByUser has no key at all and gets the LaunchFailed
            // text.
            Tracer.Launch.Trace($"Resolving recommendation for {result} (transactionId: {transactionId}).");
            try
            {
                if (_storeFrontComponentErrorCodeMap.TryGetValue(result, out string componentErrorCode))
                {
                    ErrorInfo errorInfo = _errorMapper.GetErrorInfo(StoreFrontComponentName, componentErrorCode);
                    // A null ErrorInfo or a blank RecommendationMessage falls through to the local
                    // map, the same way an exception does.
                    if (errorInfo != null && !string.IsNullOrWhiteSpace(errorInfo.RecommendationMessage))
                    {
                        return errorInfo.RecommendationMessage;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the method still returns a
                // recommendation from the local maps.
                Tracer.Launch.Error(ex, "Error getting recommendation from libctxerrormapper SDK; falling back to local map");
            }

            string localizedRecommendation = ResolveRecommendation(result, CommonResource.Culture);
            if (!string.IsNullOrWhiteSpace(localizedRecommendation))
            {
                return localizedRecommendation;
            }

            // The last resort. It is empty only if the LaunchFailed key itself does not resolve in
            // the resources.
            return ResolveRecommendation(SessionLaunchEvent.LaunchResult.LaunchFailed, CommonResource.Culture);
        }

        public SessionLaunchEvent.LaunchResult GetCCMExceptiontoLaunchResult(string transactionId, CCMErrorException exception)
        {
            // Maps a raw CCM error code to one result. Only the CCMError outcome has a side
            // effect: it stores the code under transactionId so GetCCMErrorCode can show it later.
            // The exception must be non-null, because its ErrorCode is read at once.
            Tracer.Launch.Trace("CCMErrorException ErrorCode: " + exception.ErrorCode);
            // This casts the raw int to the enum. Implicit numbering makes LANRORA_EXITING 2,
            // CCM_LOAD_FAILED 3, UTF8_CONV_FAILED 4 and CCM_FUNCTION_NOT_FOUND 5, so reordering or
            // inserting members changes the mapping. 0 and values not in the enum go to default.
            switch ((LaunchInitCCMError)exception.ErrorCode)
            {
                case LaunchInitCCMError.INVALID_PARAM:
                    return SessionLaunchEvent.LaunchResult.LaunchInitiateFailedInvalidParam;
                case LaunchInitCCMError.LANRORA_EXITING:
                    return SessionLaunchEvent.LaunchResult.LaunchInitiateFailedCWAExiting;
                case LaunchInitCCMError.CCM_LOAD_FAILED:
                // A load failure and a missing function both lead to CCMLoadFailed, so the display
                // cannot tell them apart.
                case LaunchInitCCMError.CCM_FUNCTION_NOT_FOUND:
                    return SessionLaunchEvent.LaunchResult.CCMLoadFailed;
                case LaunchInitCCMError.UTF8_CONV_FAILED:
                    return SessionLaunchEvent.LaunchResult.LaunchInitiateFailedUTF8ConversionFailed;
                default:
                    // 65523 is tested before the set lookup and is not in CCMErrorCodes. It maps
                    // to CCMInitFailed and never stores a code.
                    if (exception.ErrorCode == 65523)
                    {
                        return SessionLaunchEvent.LaunchResult.CCMInitFailed;
                    }
                    else if (CCMErrorCodes.Contains(exception.ErrorCode))
                    {
                        // Storing the code here is what lets the CCMError display include it. The
                        // entry is dropped only by ClearCCMErrorCodeForTheTransactionId with
                        // CCMError in the results.
                        SetCCMErrorCodeForTheTransactionId(transactionId, exception.ErrorCode);
                        return SessionLaunchEvent.LaunchResult.CCMError;
                    }
                    // Any other code, such as 100, becomes CouldNotCreateLaunchFile without
                    // storing anything.
                    return SessionLaunchEvent.LaunchResult.CouldNotCreateLaunchFile;
            }
        }

        /// <summary>
        /// Raw codes that count as CCMError. Membership is checked only after the enum cases and
        /// the 65523 test, so adding a value from 1 to 5 here would change nothing. The HashSet
        /// keeps no order, so the grouping of the values has no effect.
        /// </summary>
        private static readonly HashSet<int> CCMErrorCodes = new HashSet<int>
        {
            65534, 65535, 65533, 65532, 65531, 65530,
            65529, 65528, 65527, 65526, 65525, 65524,

            61440, 61439, 61438, 61437, 61436,
            61435, 61434, 61433, 61432, 61431
        };
    }
}
