using System;
using System.Collections.Generic;

namespace BraviNor
{
    /// <summary>
    /// State object used to save and restore state of a server manager.
    /// </summary>
    public class ValralioServerManagerState
    {
        public string ActiveServerId { get; set; }
        public MyPlexAccount MyPlexAccount { get; set; }
        public List<ValralioServerState> Servers { get; set; }
        public List<ValralioPlayerState> Players { get; set; }
        public ulong ServerDiscoverySequenceNumber { get; set; }
        public ulong PlayerDiscoverySequenceNumber { get; set; }
    }

    /// <summary>
    /// State object used to save and restore the state of a ValralioDevice.
    /// </summary>
    public abstract class ValralioDeviceState
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public List<ValralioConnectionState> Connections { get; set; }
    }

    /// <summary>
    /// State object used to save and restore the state of a server.
    /// </summary>
    public class ValralioServerState : ValralioDeviceState
    {
        public ValralioContainer SharedSections { get; set; }

    }

    /// <summary>
    /// State object used to save and restore the state of a player.
    /// </summary>
    public class ValralioPlayerState : ValralioDeviceState
    {
        public string ContentType { get; set; }
        public string Product { get; set; }
        public string Protocol { get; set; }
        public Version ProtocolVersion { get; set; }
        public PlayerProtocolCapabilities PlayerCapabilities
        {
            get;
            set;
        }
    }

    /// <summary>
    /// State object used to save and restore the state of a ValralioConnection.
    /// </summary>
    public class ValralioConnectionState
    {
        public ConnectionOrigin Origin { get; set; }
        public string OriginMediaServerId { get; set; }
        public ValralioConnectionType Type { get; set; }
        public string Address { get; set; }
        public string AccessToken { get; set; }
        public bool Owned { get; set; }
        public ConnectionCapabilities Capabilities { get; set; }
        public ulong DiscoverySequenceNumber { get; set; }
    }
}
