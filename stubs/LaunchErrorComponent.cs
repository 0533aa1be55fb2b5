// Stand-in for the launch-error component's contract (Components.LaunchError), which the program's
// ErrorHandler implements for the hosts that show launch errors.
using System.Collections.Generic;
using EvriVan;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.Model;

namespace Components.LaunchError
{
    public interface ILaunchErrorHandler
    {
        void ClearCommsErrorCodeForTheTransactionId(List<LaunchResult> launchresult, string transactionId);
        LaunchResult CommsErrorToLaunchResult(bool isLaunchUICancelled, CommsError ce);
        void DisplayLaunchError(List<LaunchResult> launchResults, string transactionId, IResource optResource, IProvider store, bool showToast = true);
        void ShouldEnableFixButton(string transactionId, string isEnabled);
        void SetErrorComponentNameAndErrorCodeForTheError(string transactionID, string errorComponentName, string errorCode);
        void SetRemedyAndRecommendationForTheError(string transactionID, string recommendation, string remedy);
        LaunchResult CCMErrorToLaunchResult(string transactionId, CCMErrorException exception);
        void ClearCCMErrorCodeForTheTransactionId(List<LaunchResult> launchresult, string transactionId);
        void UpdateLaunchBox(uint launchBoxId, string message, uint progressCount, string messageDetails, bool isCancelled);
    }
}
