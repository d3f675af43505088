/*
 * Host-name constants for the account service, its staging host and the node hosts, with three
 * predicates that classify a host string by exact, case-sensitive comparison against subsets of
 * those constants.
 */
namespace BraviNor
{
    public static class MyValralioHosts
    {
        public const string MyValralio = "valralio.tv";
        public const string MyValralioUrl = "https://valralio.tv";
    
        public const string OldMyValralio = "my.plexapp.com";
        public const string OldMyValralioUrl = "https://my.plexapp.com";

        public const string MyValralioStaging = "staging.valralio.tv";
        public const string OldMyValralioStaging = "mystaging.plexapp.com";

        public const string MyValralioNode = "node.plexapp.com";
        public const string MyValralioNodeUrl = "http://node.plexapp.com";
        public const string MyValralioDevNode = "nodedev.plexapp.com";

        public const string NotQuiteAsOldMyValralio = "valralio.tv";
        public const string NotQuiteAsOlMyValralioUrl = "https://valralio.tv";

        public const string MyValralioNodeDeviceId = "<node-device-id>";

        /// <summary>
        /// Matches the current, staging and older account hosts; a null host simply returns false
        /// because string == compares without throwing.
        /// </summary>
        public static bool IsMyValralioHost(string host)
        {
            // MyValralio is checked twice; the node hosts are not included here.
            return host == MyValralio || host == MyValralio || host == OldMyValralio || host == MyValralioStaging || host == OldMyValralioStaging;
        }
    
        public static bool IsTheNodeHost(string host)
        {
            return host == MyValralioNode || host == MyValralioDevNode;
        }

        /// <summary>
        /// Narrower than IsMyValralioHost: the older hosts are excluded, so only the current and
        /// staging names count as authenticated.
        /// </summary>
        public static bool IsAuthenticatedMyValralioHost(string host)
        {
            return host == MyValralio || host == MyValralioStaging;
        }
    }
}
