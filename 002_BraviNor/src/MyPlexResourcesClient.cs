/*
 * Asks the Plex account service for the resource list tied to an access token and filters it down
 * to usable servers and players. The result goes to the caller's callback from within the async
 * completion.
 */
using System;
using System.Collections.Generic;

namespace BraviNor
{
    public class MyPlexResourcesClient
    {
        public void GetServersAndPlayersAsync(string accessToken, Action<IEnumerable<PlexItem>> callback)
        {
            PlexClient client = PlexClient.FromMyPlexAccessToken(accessToken);

            // The callback is called exactly once from this completion. It gets a list on success,
            // possibly empty, or null when the request failed.
            client.GetContainerAsync("/pms/resources.xml", (request, result) =>
            {
                List<PlexItem> servers = null;
                if (result.IsSuccessful)
                {
                    servers = new List<PlexItem>();
                    foreach (PlexItem server in result.Container.Children)
                    {
                        var provides = server.Get("provides").ToPlexProvidesFlags();
                        // A player is always kept. A server is kept only if its clientIdentifier
                        // differs from this device's own, so a device that both provides Server
                        // and matches that identifier is dropped unless it also provides Player.
                        if ((server.Get("clientIdentifier") != PlexDefaultHttpHeaders.XPlexClientIdentifier && PlexProvidesExtensions.HasFlag(provides, PlexProvides.Server)) ||
                            PlexProvidesExtensions.HasFlag(provides, PlexProvides.Player))
                            servers.Add(server);
                    }
                }

                callback(servers);
            }, true);

        }
    }
}
