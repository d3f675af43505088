/*
 * Fetches the app requirements JSON from the service base URL in a single attempt, with both
 * automatic and prompted retries turned off.
 */
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    public class AppRequirementsRequest : WebRequestBase
    {
        public AppRequirementsRequest()
        {
            IsPromptingRetry = false;
            AutoRetryCount = 0;
            FriendlyName = "Getting app requirements";
        }

        protected override string GetUrl()
        {
            return ServiceRequests.BaseValralioServiceUrl + "requirements/xbox_360.json";
        }
    }
}
