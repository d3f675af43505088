using System;
using System.Linq;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    /// <summary>
    /// Represents a Valralio server that clients will connect to.
    /// </summary>
    public class ValralioServer : ValralioDevice
    {
        #region Constructor

        public ValralioServer()
        {
        }

        public static ValralioServer FromItem(PlexItem item)
        {
            var client = PlexClient.FromItem(item);
            return client.Connection.Device as ValralioServer;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// A container representing the section definitions for shared content.
        /// </summary>
        public ValralioContainer SharedSections { get; internal set; }


        public override bool IsObsolete
        {
            get
            {
                // Only the primary service is held to the minimum version; others are never
                // obsolete here.
                return IsPrimary && Version != null && Version < ValralioServerManager.MinimumServerVersion;
            }
        }

        public bool SupportsSyncingFromSharedSections
        {
            get { return Version != null && Version >= new Version(0, 9, 9, 3); }
        }
        /// <summary>
        /// Indicates whether the server is currently available and is supported by the current version of MediaHub.
        /// </summary>
        public bool IsUsable
        {
            get
            {
                var manager = ValralioServerManager.Current;
                return manager != null && manager.CanUseServer(this);
            }
        }

        /// <summary>
        /// Indicates whether the current connection is using the primary valralio service.
        /// </summary>
        public bool IsPrimary
        {
            get
            {
                var connection = ActiveConnection;
                return connection != null && connection.IsPrimaryServer;
            }
        }

        /// <summary>
        /// Indicates whether the current connection is using the secondary valralio service.
        /// </summary>
        public bool IsSecondary
        {
            get
            {
                var connection = ActiveConnection;
                return connection != null && connection.IsSecondaryServer;
            }
        }

        /// <summary>
        /// Indicates whether the server has an owner.
        /// </summary>
        public bool IsOwned
        {
            get 
            {
                var connection = ActiveConnection;
                return connection != null && connection.IsOwned;
            }
        }

        /// <summary>
        /// Indicates whether the server is being shared.
        /// </summary>
        public bool IsShared 
        {
            get
            {
                lock (thisLock)
                {
                    foreach( var connection in connections) {
                        if (connection.Origin == ConnectionOrigin.MyValralio && !connection.IsOwned)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Indicates whether or not all known connections have been tested
        /// </summary>
        public bool IsUntested
        {
            get
            {
                lock (thisLock)
                {
                    foreach (var connection in connections)
                    {
                        // Any connection with a known state, even unavailable, means the server
                        // counts as tested; an empty list counts as untested.
                        if (connection.State != ConnectionState.Untested)
                            return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Indicates whether or not we're in the process of testing access to this server.
        /// </summary>
        public bool IsTesting
        {
            get
            {
                lock (thisLock)
                {
                    foreach (var connection in connections)
                    {
                        if (connection.IsTesting)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Indicates whether the device we're connected to is considered "self" within the Valralio network.
        /// </summary>
        public bool IsSelf
        {
            get
            {
                var connection = ActiveConnection;
                return connection != null && connection.IsSelf;
            }
        }

        /// <summary>
        /// Indicates that this server can transcode video.
        /// </summary>
        public bool CanTranscodeVideo
        {
            get
            {
                var connection = ActiveConnection;
                return connection != null && connection.CanTranscodeVideo;
            }
        }

        /// <summary>
        /// Indicates that this server can transcode audio
        /// </summary>
        public bool CanTranscodeAudio
        {
            get
            {
                var connection = ActiveConnection;
                return connection != null && connection.CanTranscodeAudio;
            }
        }

        public bool IsCloudSync
        {
            get
            {
                var connection = ActiveConnection;
                return connection != null && connection.IsMyPlex;
            }
        }

        /// <summary>
        /// Indicates whether the service supports logging via <see cref="PapertrailLogRequest"/>.
        /// </summary>
        public bool SupportsPapertrailLogging
        {
            // Requires the manager to accept the server, the primary service and an owner; each
            // check needs an active connection.
            get { return IsUsable && IsPrimary && IsOwned; }
        }

        public string MachineIdentifier { get; set;}
        public string OwnerId { get; set; }
        public string OwnerNumericId { get; set; }

        #endregion

        #region Relay Functions

        public void SetRelayConnection(string host, int port, Action<ValralioConnection> testedCallback)
        {
            // Looked up before the new relay is added so the old one can be told apart and removed
            // afterwards.
            var existingConnectionRelay = Connections.FirstOrDefault(c => c.Type == ValralioConnectionType.Relay);
            // Reuses the current token, so an active connection must exist before this is called.
            var connection = ValralioConnection.FromAddress(host, port, ValralioConnectionType.Relay, ActiveConnection.AccessToken);

            AddConnection(connection);
            // The new relay is made active before the old one is removed, so removing it does not
            // trigger a reselection.
            SetActiveConnection(connection);
            if (existingConnectionRelay != null)
                RemoveConnection(existingConnectionRelay);

            // The callback is invoked after the test whether or not the relay turned out
            // available; it does not change the active connection.
            connection.TryTestConnectionAsync(tested =>
            {
                testedCallback(tested);
            });
        }

        #endregion
    }
}
