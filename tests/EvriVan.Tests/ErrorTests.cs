using System;
using System.Collections.Generic;
using EvriVan.Models;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.Model;
using Lanrora.Resources;
using Xunit;

namespace EvriVan.Tests
{
    public class ErrorTests : TestHost
    {
        private static LaunchErrorHandler Handler => LaunchErrorHandler.Instance;

        private static string NewTransaction() => Guid.NewGuid().ToString();

        private string Display(string transactionId, params LaunchResult[] results)
        {
            Handler.DisplayLaunchError(new List<LaunchResult>(results), transactionId, Resource("CAD Studio"), Store);
            return Output.ToString();
        }

        [Fact]
        public void FailedLaunchShowsMessageCodeRecommendationRemedyAndComponent()
        {
            Assert.Equal(LaunchResult.ServerLicensingError, Program.Launch(Store, State, Resource("CAD Studio")));
            string printed = Output.ToString();
            Assert.Contains(CommonResource.NotLicensed, printed);
            Assert.Contains("ServerLicensingError:PRELAUNCH_ERR-10009", printed);
            Assert.Contains("Recommendation: " + CommonResource.RecommendationContactAdmin, printed);
            Assert.Contains("Remedy: None", printed);
            Assert.Contains("Component: Storefront (NotLicensed)", printed);
            Assert.Contains("label=ServerLicensingError", Log.ToString());
            Assert.Contains("recommendation=Ask your administrator to add licences", Log.ToString());
            Assert.Contains("cancel event to https://store.demo.test/Obrotro/Store/resources/CAD/launchcancel", Log.ToString());
        }

        [Fact]
        public void ConnectionManagerCodeIsShownWithItsNumber()
        {
            Assert.Equal(LaunchResult.CCMError, Program.Launch(Store, State, Resource("Legacy Terminal")));
            Assert.Contains("CCMError:PRELAUNCH_ERR-10031.65534", Output.ToString());
        }

        [Fact]
        public void WithoutToastOnlyTheErrorCodeLineIsSet()
        {
            Handler.DisplayLaunchError(new List<LaunchResult> { LaunchResult.AppRemoved }, NewTransaction(), Resource("Archive Viewer"), Store, false);
            string printed = Output.ToString();
            Assert.StartsWith("Error code: AppRemoved:PRELAUNCH_ERR-10005|" + CommonResource.AppRemoved + "||", printed);
            Assert.Contains("|None|Prelaunch|AppRemoved:PRELAUNCH_ERR-10005", printed);
            Assert.Contains("\"LastClSyncCycleCompletedStatus\":\"Success\"", printed);
        }

        [Fact]
        public void WithoutStoreTheToastStillShowsTheError()
        {
            Handler.DisplayLaunchError(new List<LaunchResult> { LaunchResult.AppRemoved }, NewTransaction(), Resource("CAD Studio"), null);
            Assert.Contains("AppRemoved:PRELAUNCH_ERR-10005", Output.ToString());
        }

        [Fact]
        public void CombinedResultsShowTheFirstInPriorityOrder()
        {
            Assert.Contains("ServerLicensingError:PRELAUNCH_ERR-10009", Display(NewTransaction(), LaunchResult.AppRemoved, LaunchResult.ServerLicensingError));
            Assert.Contains("AppRemoved:PRELAUNCH_ERR-10005", Display(NewTransaction(), LaunchResult.NotDownloaded, LaunchResult.AppRemoved));
            Assert.Contains("CCMError:PRELAUNCH_ERR-10031", Display(NewTransaction(), LaunchResult.LaunchCancelledByAOLaunchUi, LaunchResult.CCMError));
            Output.GetStringBuilder().Clear();
            Assert.Equal(string.Empty, Display(NewTransaction(), LaunchResult.LaunchCancelledByAOLaunchUi));
            Assert.Contains("LaunchFailed:PRELAUNCH_ERR-10000", Display(NewTransaction(), LaunchResult.MissingSoftware));
            Assert.Contains("label=Cannot start app. Launch Failed", Log.ToString());
        }

        [Fact]
        public void ExtendedCodesAreAppendedToNetworkAndLaunchFailedCodes()
        {
            string network = NewTransaction(), failed = NewTransaction(), plain = NewTransaction();
            Handler.SetCommsErrorCodeForTheTransactionId(network, "12029");
            Handler.SetCommsErrorCodeForTheTransactionId(failed, "42");
            Assert.Contains("CwaErrorNetworkError:PRELAUNCH_ERR-10051.12029", Display(network, LaunchResult.CwaErrorNetworkError));
            Assert.Contains("LaunchFailed:PRELAUNCH_ERR-10020(42)", Display(failed, LaunchResult.LaunchFailed));
            Assert.Contains("LaunchFailed:PRELAUNCH_ERR-10000", Display(plain, LaunchResult.LaunchFailed));

            Handler.ClearCommsErrorCodeForTheTransactionId(new List<LaunchResult> { LaunchResult.AppRemoved }, network);
            Assert.Equal("12029", Handler.GetExtendedErrorCode(network));
            Handler.ClearCommsErrorCodeForTheTransactionId(new List<LaunchResult> { LaunchResult.CwaErrorNetworkError }, network);
            Assert.Equal(string.Empty, Handler.GetExtendedErrorCode(network));
        }

        [Theory]
        [InlineData(1, LaunchResult.LaunchInitiateFailedInvalidParam)]
        [InlineData(2, LaunchResult.LaunchInitiateFailedCWAExiting)]
        [InlineData(3, LaunchResult.CCMLoadFailed)]
        [InlineData(4, LaunchResult.LaunchInitiateFailedUTF8ConversionFailed)]
        [InlineData(5, LaunchResult.CCMLoadFailed)]
        [InlineData(65523, LaunchResult.CCMInitFailed)]
        [InlineData(65535, LaunchResult.CCMError)]
        [InlineData(61431, LaunchResult.CCMError)]
        [InlineData(61430, LaunchResult.CouldNotCreateLaunchFile)]
        [InlineData(0, LaunchResult.CouldNotCreateLaunchFile)]
        public void ConnectionManagerCodesMapToResults(int code, LaunchResult expected)
        {
            string transactionId = NewTransaction();
            Assert.Equal(expected, ErrorHandler.Instance.CCMErrorToLaunchResult(transactionId, new CCMErrorException(code)));
            string stored = expected == LaunchResult.CCMError ? code.ToString() : "CouldNotCreateLaunchFile:PRELAUNCH_ERR-10014";
            Assert.Equal(stored, Handler.GetCCMErrorCode(transactionId));
        }

        [Fact]
        public void CommsErrorsMapInOrderWithLaunchUiCancelFirst()
        {
            var cancelled = new CommsError(ErrorType.NotLicensed) { WasCancelled = true, WasCertificateError = true };
            var certificate = new CommsError(ErrorType.NotLicensed) { WasCertificateError = true, ShowAsCouldNotContactStore = true };
            Assert.Equal(LaunchResult.LaunchCancelledByAOLaunchUi, ErrorHandler.Instance.CommsErrorToLaunchResult(true, cancelled));
            Assert.Equal(LaunchResult.UserCancelledFailedToLaunch, ErrorHandler.Instance.CommsErrorToLaunchResult(false, cancelled));
            Assert.Equal(LaunchResult.ServerCertError, ErrorHandler.Instance.CommsErrorToLaunchResult(false, certificate));
            Assert.Equal(LaunchResult.CouldNotContactStore, Handler.GetCommsErrorToLaunchResult(false, new CommsError(ErrorType.AppRemoved) { ShowAsCouldNotContactStore = true }));
            Assert.Equal(LaunchResult.DesktopUnavailable, Handler.GetCommsErrorToLaunchResult(false, new CommsError(ErrorType.NotDownloaded)));
            Assert.Equal(LaunchResult.CwaErrorNetworkError, Handler.GetCommsErrorToLaunchResult(false, new CommsError(ErrorType.HttpConnectionError)));
            Assert.Equal(LaunchResult.CwaErrorRequestTimeout, Handler.GetCommsErrorToLaunchResult(false, new CommsError(ErrorType.ConnectionTimeout)));
        }

        [Fact]
        public void ErrorMessageTextFollowsItsOwnOrder()
        {
            var results = new List<LaunchResult> { LaunchResult.ResourceDisabled, LaunchResult.SiteInMaintenance };
            Assert.Equal(CommonResource.WorkstationInMaintenance + " (t1)", Handler.ConvertLaunchResultToErrorMessage(results, " (t1)", Store, "CAD Studio"));
            Assert.Equal(CommonResource.CouldNotStartApp + " The store Demo Store cannot be reached.",
                Handler.ConvertLaunchResultToErrorMessage(new List<LaunchResult> { LaunchResult.CouldNotContactStore }, "", Store, "CAD Studio"));
            Assert.Equal(CommonResource.LaunchFailed,
                Handler.ConvertLaunchResultToErrorMessage(new List<LaunchResult> { LaunchResult.CouldNotContactStore }, "", null, "CAD Studio"));
            Assert.Equal("You are already connected to Office Desktop.",
                Handler.ConvertLaunchResultToErrorMessage(new List<LaunchResult> { LaunchResult.AlreadyConnected }, "", Store, "Office Desktop"));
        }

        [Fact]
        public void RecommendationComesFromTheMapperForStorefrontResultsElseLocally()
        {
            Assert.Equal("Ask your administrator to add licences on the store's server.", Handler.GetRecommendation(LaunchResult.ServerLicensingError, "t"));
            Assert.Equal(CommonResource.RecommendationRefreshOrRelogin, Handler.GetRecommendation(LaunchResult.ResourceDisabled, "t"));
            Assert.Equal(CommonResource.RecommendationCheckNetwork, Handler.GetRecommendation(LaunchResult.CwaErrorNetworkError, "t"));
            Assert.Equal(CommonResource.RecommendationContactAdmin, Handler.GetRecommendation(LaunchResult.MissingSoftware, "t"));
        }

        [Fact]
        public void StoreFrontDetailsAreMappedAndParsed()
        {
            var mapper = new ErrorMapper();
            ErrorInfo info = mapper.GetErrorInfo("STOREFRONT", "NotLicensed");
            Assert.Equal("The server has no licence free for .", info.ErrorMessage);
            Assert.Equal("Licensing", info.RemediationInfo);
            Assert.Equal("None", info.RemediationAction);
            Assert.Null(mapper.GetErrorInfo("Prelaunch", "NotLicensed"));
            Assert.Null(mapper.GetErrorInfo("storefront", "no-such-code"));
            Assert.Contains("Error mapping not found for code: no-such-code", Log.ToString());
        }

        [Fact]
        public void ParserKeepsLaterColonsAndTheLastRepeatedKey()
        {
            ErrorInfo info = ErrorInfoParser.Parse("Error Message: first\r\nno colon here\nError Message: Cannot start: retry\r\nUnknown: x\nRemediation Action:  Restart ");
            Assert.Equal("Cannot start: retry", info.ErrorMessage);
            Assert.Equal("Restart", info.RemediationAction);
            Assert.Null(info.RecommendationMessage);
            Assert.Null(info.RemediationInfo);
            Assert.Throws<NullReferenceException>(() => ErrorInfoParser.Parse(null));
        }

        [Fact]
        public void LaunchErrorCodesHaveBothForms()
        {
            Assert.Equal("EAccessDenied:PRELAUNCH_ERR-10019", ErrorCode.GetErrorCode(LaunchResult.EAccessDenied));
            Assert.Equal("NoCWA:PRELAUNCH_ERR-10023", ErrorCode.GetErrorCode("NoCWA"));
            Assert.Equal("NoClientInstalled:PRELAUNCH_ERR-10022", Handler.GetErrorCode("NoClientInstalled"));
            Assert.Throws<KeyNotFoundException>(() => ErrorCode.GetErrorCode(LaunchResult.AppRemoved));
            Assert.Throws<KeyNotFoundException>(() => ErrorCode.GetErrorCode("unknown"));
        }

        [Fact]
        public void FailureSendersDropSuccessFromTheCallersList()
        {
            var results = new List<LaunchResult> { LaunchResult.Success, LaunchResult.AppRemoved, LaunchResult.Success };
            AnalyticsEventSender.Instance.SendLaunchFailureEventsToGA(results, "IntrospectionTimeout");
            Assert.Equal(new[] { LaunchResult.AppRemoved }, results);
            Assert.Contains("label=IntrospectionTimeout", Log.ToString());
            Assert.Contains("label=AppRemoved", Log.ToString());

            results.Insert(0, LaunchResult.Success);
            var context = new LaunchContext { TransactionId = NewTransaction(), ObrotroId = "demo-store.Archive" };
            AnalyticsEventSender.Instance.SendLaunchFailureEventsToCAS(results, Store, context, Resource("Archive Viewer"));
            Assert.Equal(new[] { LaunchResult.AppRemoved }, results);
            Assert.Contains("CAS event: LaunchStatus AppRemoved", Log.ToString());
        }
    }
}
