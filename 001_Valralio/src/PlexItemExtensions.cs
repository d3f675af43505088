using BraviNor;

namespace Valralio
{
    public static class PlexItemExtensions
    {
        /// <summary>
        /// Where the item is played from, by its client's connection: Online for the online
        /// service, Local for a local connection, otherwise Remote. Only Cellular would change the
        /// quality preset, and a console is never on a cellular network.
        /// </summary>
        public static MediaNetworkLocation GetMediaLocation(this PlexItem item)
        {
            PlexClient client = item.Client;
            if (client == null || client.Connection == null)
            {
                return MediaNetworkLocation.Local;
            }

            if (client.IsMyPlex)
            {
                return MediaNetworkLocation.Online;
            }

            return client.Connection.Type == ValralioConnectionType.Local ? MediaNetworkLocation.Local : MediaNetworkLocation.Remote;
        }
    }
}
