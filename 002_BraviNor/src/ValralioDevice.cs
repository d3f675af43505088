/*
 * Keeps a device's known connections and which one is active, and chooses or tests connections to
 * pick it. Connections come in through AddConnection, Merge or Read, and leave through
 * RemoveConnection; changes to the list happen under thisLock. ResolveConnections queues the
 * connections that need testing and tests them one at a time, asynchronously. The first one that
 * proves available becomes active. ChooseActiveConnectionNoTest instead ranks connections with
 * CompareConnections and never tests. Every change of active connection goes through
 * SetActiveConnection, except the direct assignments in the Read methods. SetActiveConnection
 * notifies the server manager and raises ActiveConnectionSelected.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using IdentityMine.Xbox.ServiceAccess;
using System.Collections.Generic;
using IdentityMine.Xbox.ServiceAccess.Helpers;

namespace BraviNor
{
    public abstract class ValralioDevice : IBinarySerializable
    {
        #region Fields
        /// <summary>
        /// Guards the connections list and the active-connection switch. OnDeserialized assigns a
        /// fresh object after deserialization, so code after that point never finds it null.
        /// </summary>
        protected object thisLock = new object();
        /// <summary>
        /// Members of this class and subclasses read this list directly under thisLock. Outside
        /// callers get a copy through Connections.
        /// </summary>
        protected List<ValralioConnection> connections = new List<ValralioConnection>();

        /// <summary>
        /// Connections still waiting to be tested in the current resolve pass. It is emptied at the
        /// start of a pass, on cancel, and as soon as one test succeeds.
        /// </summary>
        private Queue<ValralioConnection> _activeTests = new Queue<ValralioConnection>();
        /// <summary>
        /// The test in flight, kept so CancelResolveConnections can cancel it. The test's callback
        /// sets it back to null.
        /// </summary>
        private IRequestItem _currentTest;
        #endregion

        #region Properties

        public string Name { get; set; }
        public string Id { get; set; }
        public string Product { get; internal set; }
        public string SourceTitle { get; set; }

        public bool CanRelay { get; internal set; }

        /// <summary>
        /// Text form of Version, used by serialization. A null Version reads as empty. Setting null
        /// or empty leaves Version unchanged instead of clearing it.
        /// </summary>
        internal string StringVersion
        {
            get { return (Version == null) ? string.Empty : Version.ToString(); }
            set
            {
                // Workaround for Windows Phone 7 (Mango) not having Version.Parse
                if (!string.IsNullOrEmpty(value))
                    Version = new Version(value);
            }
        }

        public Version Version { get; set; }
        public abstract bool IsObsolete { get; }

        #endregion


        #region Events

        public event EventHandler<ActiveConnectionSelectedArgs> ActiveConnectionSelected;
        public event EventHandler<ConnectionStateChangedArgs> ConnectionStateChanged;
        public event EventHandler Merged;

        #endregion

        #region Constructor

        public ValralioDevice()
        {
        }

        #endregion

        #region Exposed Properties

        /// <summary>
        /// With no active connection this is true, and so is IsUnavailable. The two are therefore
        /// not strict opposites.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                var connection = ActiveConnection;
                return connection == null || connection.State.IsAvailable();
            }
        }

        public bool IsUnavailable
        {
            get
            {
                var connection = ActiveConnection;
                return connection == null || connection.State.IsUnavailable();
            }
        }

        /// <summary>
        /// Also true when no connection is active.
        /// </summary>
        public bool IsLocal
        {
            get
            {
                var connection = ActiveConnection;
                return connection == null || connection.IsLocalServer;
            }
        }

        /// <summary>
        /// False when no connection is active, unlike the properties above.
        /// </summary>
        public bool IsRelayConnected
        {
            get
            {
                var connection = ActiveConnection;
                return connection != null && connection.Type == ValralioConnectionType.Relay;
            }
        }


        #endregion

        #region Device Merging

        /// <summary>
        /// Restores the back-reference from each connection to this device after deserialization.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            thisLock = new object();
            foreach (var connection in connections)
            {
                connection.Device = this;
            }
        }

        /// <summary>
        /// Updates this device from a freshly discovered copy of it. Existing connections whose
        /// host is missing from the copy are dropped, and the rest take the copy's ownership flag.
        /// Each connection in the copy is then merged into the matching local one or added. A
        /// connection the copy marks active is only adopted when nothing is active yet. Merged
        /// fires at the end.
        /// </summary>
        internal void Merge(ValralioDevice device)
        {
            Name = device.Name;
            Version = device.Version;
            CanRelay = device.CanRelay;
            
            // Remove old connections
            var removeConnections = new List<ValralioConnection>();
            // Connections returns a copy, and removal waits until after this loop, so the list
            // being looped over is never changed.
            foreach (var c in Connections)
            {
                var newConnection = device.GetConnectionForAddress(c.Address);
                if (newConnection == null)
                    removeConnections.Add(c);
                else
                {
                    c.IsOwned = newConnection.IsOwned;
                }
            }
            // Removing the active connection re-selects one through ChooseActiveConnectionNoTest.
            // ActiveConnection can therefore already be set again before the loop below looks at
            // the copy's active flags.
            removeConnections.ForEach(c => RemoveConnection(c));

            foreach (var connection in device.Connections)
            {
                var existingConnection = GetConnectionForAddress(connection.Address);
                if (existingConnection != null)
                {
                    existingConnection.Merge(connection);

                    if (ActiveConnection == null)
                    {
                        if (connection.IsActiveConnection)
                        {
                            SetActiveConnection(existingConnection);
                        }
                    }
                }
                else
                {
                    AddConnection(connection);

                    if (ActiveConnection == null)
                    {
                        if (connection.IsActiveConnection)
                        {
                            SetActiveConnection(connection);
                        }
                    }
                }
            }
            var ev = Merged;
            if (ev != null)
                ev(this, EventArgs.Empty);
        }

        #endregion


        #region Connection Testing

        /// <summary>
        /// Starts a test pass and calls callback when it ends. The call is synchronous when nothing
        /// needs testing. Otherwise it happens from the test callback of the first available
        /// connection or after the last failure.
        /// </summary>
        public void ResolveConnections(bool force, Action<ValralioDevice> callback)
        {
            _activeTests.Clear();

            // Same rule as ValralioServer.IsShared: a connection that came from MyValralio but is
            // not owned marks the device as shared.
            var isShared = false;
            foreach (var c in connections)
            {
                if (c.Origin == ConnectionOrigin.MyValralio && !c.IsOwned)
                {
                    isShared = true;
                    break;
                }
            }

            // OrderBy is stable, so connections of equal type keep their list order. Example: a
            // shared device with [Local, Relay, Remote] is tested Remote first and then Local.
            // Relay is placed by the enum's numeric value relative to the other two.
            var orderedConnections = connections.OrderBy(c => c.Type, new ConnectionTypeComparer(isShared)).ToList();
            
            foreach (var connection in orderedConnections)
            {
                // With force, every connection is queued. Otherwise each connection decides for
                // itself, and is told whether it is the one currently active.
                if (force || connection.ShouldTestConnection(connection == ActiveConnection))
                {
                    _activeTests.Enqueue(connection);
                }
            }

            if (_activeTests.Count == 0)
            {
                callback(this);
                return;
            }
            
            TestConnections(callback);
        }

        /// <summary>
        /// Stops the pass: nothing more is dequeued, and the test in flight is cancelled and
        /// forgotten.
        /// </summary>
        public void CancelResolveConnections()
        {
            _activeTests.Clear();
            if (_currentTest != null)
            {
                _currentTest.Cancel();
                _currentTest = null;
            }
        }

        /// <summary>
        /// Runs one test per call. A failed connection leads to the next call from inside the test
        /// callback, so tests never overlap. When the queue runs out with no success, callback is
        /// still invoked and the active connection is left as it was.
        /// </summary>
        private void TestConnections(Action<ValralioDevice> callback)
        {
            if (_activeTests.Count == 0)
            {
                callback(this);
                return;
            }

            var testConnection = _activeTests.Dequeue();
            // The handle is stored before the test finishes. If the callback runs synchronously,
            // its reset to null comes first and is then overwritten here.
            _currentTest = testConnection.TryTestConnectionAsync((testedConnection) =>
            {
                _currentTest = null;
                if (testedConnection.IsAvailable)
                {
                    // The first available connection wins. Clearing the queue stops later entries
                    // from being tested.
                    SetActiveConnection(testedConnection);
                    _activeTests.Clear();
                    callback(this);
                }
                else
                {
                    TestConnections(callback);
                }

            });
        }

        #endregion


        #region Connections


        /// <summary>
        /// The getter returns a snapshot taken under the lock. The setter swaps the list without
        /// locking, and without setting Device or subscribing to state events on the new entries.
        /// </summary>
        public List<ValralioConnection> Connections
        {
            get
            {
                lock(thisLock) return new List<ValralioConnection>(connections);
            }
            internal set { connections = value; }
        }

        public ValralioConnection ActiveConnection { get; internal set; }

        /// <summary>
        /// Takes ownership of the connection by setting its Device and forwarding its state
        /// changes. A connection with an equal Address replaces the old entry at the same index, so
        /// the test order set by list position is kept.
        /// </summary>
        public void AddConnection(ValralioConnection connection)
        {
            connection.Device = this;
            connection.ConnectionStateChanged += OnConnectionStateChanged;

            lock (thisLock)
            {
                // Replace any existing connections with the same address. This should only happen when a device why
                // was not flagged deserialized is loaded, since deserialized will have been called before we get to
                // this point.
                var existingConnection = connections.FirstOrDefault(c => c.Address == connection.Address);
                if (existingConnection != null)
                {
                    var index = connections.IndexOf(existingConnection);
                    connections.RemoveAt(index);
                    connections.Insert(index, connection);
                }
                else
                    connections.Add(connection);

                // The new connection becomes active when none is active, or when it replaced the
                // active one. Example: if the active connection has the same address as the one
                // added, the new object takes over as active.
                if (ActiveConnection == null || Object.ReferenceEquals(ActiveConnection, existingConnection))
                    SetActiveConnection(connection);
            }
        }

        /// <summary>
        /// Stops forwarding the connection's state changes before removing it. When it was active,
        /// the best remaining connection is chosen from scratch, without keeping the current one
        /// and without testing.
        /// </summary>
        public void RemoveConnection(ValralioConnection connection)
        {
            connection.ConnectionStateChanged -= OnConnectionStateChanged;

            lock (thisLock)
            {
                connections.Remove(connection);
                if (Object.ReferenceEquals(connection, ActiveConnection))
                {
                    ChooseActiveConnectionNoTest(ValralioServerManager.PreferLocalConnections(), false);
                }
            }
        }

        /// <summary>
        /// connection may be null, which clears the active connection. ActiveConnectionSelected is
        /// raised on every call that gets past the relay check, even when the active connection did
        /// not change.
        /// </summary>
        internal void SetActiveConnection(ValralioConnection connection)
        {
            // While relay is forced, an active relay connection still held by this device is never
            // replaced by a non-relay one; this check runs outside the lock.
            if (ValralioServerManager.ForceRelayConnection && ActiveConnection != null && ActiveConnection.Type == ValralioConnectionType.Relay && connections.Contains(ActiveConnection) && connection != null && connection.Type != ValralioConnectionType.Relay)
                return;

            lock (thisLock)
            {
                // The manager is notified only on a real change, compared by reference.
                if (!Object.ReferenceEquals(connection, ActiveConnection))
                {
                    ActiveConnection = connection;
                    var item = ValralioServerManager.Current;
                    if (item != null)
                        item.NotifyActiveConnectionChanged(connection);
                }
            }

            var ev = ActiveConnectionSelected;
            if (ev != null)
                ev(this, new ActiveConnectionSelectedArgs() { Connection = connection });
        }

        /// <summary>
        /// Fills in name, version and, for players, protocol details from a successful test
        /// response. A server reads them from the container itself. A player reads them from the
        /// child whose machineIdentifier equals this device's Id. Any other device type finds no
        /// values, and nothing is updated.
        /// </summary>
        internal void OnConnectionTestedAvailable(ValralioConnection connection, ValralioContainer container)
        {
            // This is called after the response has been given to the client to allow the client
            // to update itself or choose from other active connections (the test time is taken into account later)
            string friendlyName = null, version = null;
            var server = this as ValralioServer;
            if (server != null)
            {
                version = container.Get("version");
                friendlyName = container.Get("friendlyName");
            }
            else if (this is ValralioPlayer)
            {
                var info = container.Children.Where(i => i.Get("machineIdentifier") == Id).FirstOrDefault();
                if (info != null)
                {
                    friendlyName = info.Get("title");
                    version = info.Get("version");
                    var player = (ValralioPlayer)this;
                    var protocol = info.Get("protocol");
                    if (!string.IsNullOrEmpty(protocol))
                        player.Protocol = protocol;
                    var protocolVersionString = info.Get("protocolVersion");
                    int protocolVersionInt;
                    if(!string.IsNullOrEmpty(protocolVersionString) && int.TryParse(protocolVersionString, NumberStyles.Any, CultureInfo.InvariantCulture, out protocolVersionInt))
                        player.ProtocolVersion = new Version(protocolVersionInt, 0, 0, 0);
                    var protocolCapabilities = info.Get("protocolCapabilities");
                    if (!string.IsNullOrEmpty(protocolCapabilities))
                        player.PlayerCapabilities = protocolCapabilities.ToFlags<PlayerProtocolCapabilities>();
                }
            }

            // An empty or missing name never overwrites the current one.
            if (!string.IsNullOrEmpty(friendlyName) && this.Name != friendlyName)
                this.Name = friendlyName;
            
            Version currentVersion;
            // A version that is missing or does not parse leaves Version as it was.
            if(!string.IsNullOrEmpty(version) && VersionParser.TryParse(version, out currentVersion))
            {
                var oldVersion = this.Version;
                if (oldVersion == null || oldVersion != currentVersion)
                    this.Version = currentVersion;
            }
        }

        /// <summary>
        /// Scans every connection and keeps the best one, replacing the candidate only when
        /// CompareConnections is strictly negative. Ties therefore keep the earlier or retained
        /// connection. With canKeepActive false the scan starts from null, and any connection beats
        /// null. An empty list then clears the active connection.
        /// </summary>
        public void ChooseActiveConnectionNoTest(bool preferLocal, bool canKeepActive)
        {
            lock (thisLock)
            {
                // In case we just got new access tokens, but nothing else - don't bother switching our active connection.
                var connection = canKeepActive ? ActiveConnection : null;
                foreach (var c in connections)
                {
                    // Higher is better
                    var compare = CompareConnections(c, connection, preferLocal);
                    LoggerHelper.Info(string.Format("Comparing connections with preferLocal={0}: {1} vs {2} = {3}", preferLocal, SafeGetConnectionAddress(c), SafeGetConnectionAddress(connection), compare));
                    if (compare < 0)
                        connection = c;
                }

                if (!Object.ReferenceEquals(ActiveConnection, connection))
                    SetActiveConnection(connection);
            }
        }

        /// <summary>
        /// Returns the first non-empty token in list order, or null if no connection has one.
        /// </summary>
        public string GetAnyAccessToken()
        {
            lock (thisLock)
            {
                foreach (var connection in connections)
                {
                    var token = connection.AccessToken;
                    if (!string.IsNullOrEmpty(token))
                        return token;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches on host alone, ignoring scheme and port. When two connections share a host, the
        /// one earlier in the list is returned.
        /// </summary>
        public ValralioConnection GetConnectionForAddress(Uri uri)
        {
            lock (thisLock)
            {
                foreach (var connection in connections)
                {
                    if (connection.Address.Host == uri.Host)
                    {
                        return connection;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Comparing Connections

        private static string SafeGetConnectionAddress(ValralioConnection connection)
        {
            if (connection == null)
                return string.Empty;

            return connection.Address.SafeToString();
        }

        /// <summary>
        /// A negative result means first is the better connection. Checks run in this order:
        /// identical or both null, then null versus non-null, then not-unavailable over
        /// unavailable, then available over not available. For the same type, next come the
        /// device's active connection, exact Available state, and a LocalHardcoded origin.
        /// Connections of different types are ordered by type instead.
        /// </summary>
        public static int CompareConnections(ValralioConnection first, ValralioConnection second, bool preferLocal)
        {
            if (Object.ReferenceEquals(first, second))
                return 0;

            if (first != null && second == null)
                return -1;

            if (first == null && second != null)
                return 1;

            if (!first.State.IsUnavailable() && second.State.IsUnavailable())
                return -1;

            if (first.State.IsUnavailable() && !second.State.IsUnavailable())
                return 1;

            if (first.State.IsAvailable() && !second.State.IsAvailable())
                return -1;

            if (!first.State.IsAvailable() && second.State.IsAvailable())
                return 1;

            if (first.Type == second.Type)
            {
                // The device is taken from first only; the active-connection check uses Equals
                // rather than reference identity.
                var device = first.Device;
                if (first.Equals(device.ActiveConnection))
                {
                    return -1;
                }

                if (second.Equals(device.ActiveConnection))
                {
                    return 1;
                }

                if (first.State.IsAvailable() && second.State != ConnectionState.Available)
                {
                    return -1;
                }

                if (!first.State.IsAvailable() && second.State == ConnectionState.Available)
                {
                    return 1;
                }

                if (first.Origin == ConnectionOrigin.LocalHardcoded && second.Origin != ConnectionOrigin.LocalHardcoded)
                {
                    return -1;
                }

                if (first.Origin != ConnectionOrigin.LocalHardcoded && second.Origin == ConnectionOrigin.LocalHardcoded)
                {
                    return 1;
                }

                return 0;
            }

            // Unfortunately here we can't be as clear cut trying to differentiate between local
            // and remote connections, since we want the client to choose local ones but the
            // server to choose remote ones. So we pass in whether we're choosing a local or
            // remote connection, and pretty much reverse our opinion on the connections
            if (preferLocal)
            {
                // The numeric order of ValralioConnectionType decides: with preferLocal the lower
                // value wins, otherwise the higher.
                if (first.Type < second.Type)
                    return -1;
                if (first.Type > second.Type)
                    return 1;
            }
            else
            {
                if (first.Type > second.Type)
                    return -1;
                if (first.Type < second.Type)
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Reorders only the Local/Remote pair: Remote comes first when shared and Local first
        /// otherwise. Every other pair, and equal types, falls back to the enum's numeric order.
        /// </summary>
        class ConnectionTypeComparer : IComparer<ValralioConnectionType> 
        {
            private bool _isShared;

            public ConnectionTypeComparer(bool isShared)
            {
                _isShared = isShared;
            }

            public int Compare(ValralioConnectionType x, ValralioConnectionType y)
            {
                if (_isShared)
                {
                    // Shared remote connections should come before local connections
                    if (x == ValralioConnectionType.Remote && y == ValralioConnectionType.Local)
                        return -1;

                    if (x == ValralioConnectionType.Local && y == ValralioConnectionType.Remote)
                        return 1;

                    return Comparer<ValralioConnectionType>.Default.Compare(x, y);
                }
                else
                {
                    // Non-shared local connections should come before remote connections
                    if (x == ValralioConnectionType.Local && y == ValralioConnectionType.Remote)
                        return -1;

                    if (x == ValralioConnectionType.Remote && y == ValralioConnectionType.Local)
                        return 1;

                    return Comparer<ValralioConnectionType>.Default.Compare(x, y);
                }
            }
        }
        #endregion

        #region Local Event Handlers

        /// <summary>
        /// Forwards a connection's state change with the device as sender, so listeners subscribe
        /// once per device rather than per connection.
        /// </summary>
        void OnConnectionStateChanged(object sender, ConnectionStateChangedArgs args)
        {
            var ev = ConnectionStateChanged;
            if (ev != null)
                ev(this, args);
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Field order must match the Read overloads. The active connection's address, origin and
        /// ownership are written, and the origin and ownership come after the connection list.
        /// </summary>
        public virtual void Write(BinaryWriter writer)
        {
            writer.WriteString(Name);
            writer.WriteString(Id);
            writer.WriteString(StringVersion);
            writer.WriteUri(ActiveConnection.Address);
            writer.WriteList(connections);
            writer.Write((int)ActiveConnection.Origin);
            writer.Write(ActiveConnection.IsOwned);
        }

        /// <summary>
        /// Reads the form without trailing origin and ownership fields. Each connection passes
        /// through AddConnection, which makes the first one active, before the stored address picks
        /// the real one.
        /// </summary>
        public virtual void Read(BinaryReader reader)
        {
            Name = reader.ReadString();
            Id = reader.ReadString();
            StringVersion = reader.ReadString();
            var connectionAddress = reader.ReadUri();
            foreach (var connection in reader.ReadList<ValralioConnection>())
            {
                connection.Device = this;
                AddConnection(connection);

                // Direct assignment bypasses SetActiveConnection: no relay check, no manager
                // notification and no ActiveConnectionSelected event. The match uses full Uri
                // equality, not the host-only match used elsewhere.
                if (connection.Address.Equals(connectionAddress))
                    ActiveConnection = connection;
            }
            // This format stores no origin, so a restored active connection is marked as coming
            // from MyValralio.
            if (ActiveConnection != null)
                ActiveConnection.Origin = ConnectionOrigin.MyValralio;
        }

        /// <summary>
        /// version names the stored format. Origin and ownership follow the connection list only
        /// when version is non-empty and not "1.0.0", and they are read only if an active
        /// connection was matched.
        /// </summary>
        public virtual void Read(BinaryReader reader, string version)
        {
            Name = reader.ReadString();
            Id = reader.ReadString();
            StringVersion = reader.ReadString();
            var connectionAddress = reader.ReadUri();
            foreach (var connection in reader.ReadList<ValralioConnection>())
            {
                connection.Device = this;
                AddConnection(connection);

                if (connection.Address.Equals(connectionAddress))
                    ActiveConnection = connection;
            }
            if (!string.IsNullOrEmpty(version) && version != "1.0.0" && ActiveConnection != null)
            {
                var originInt = reader.ReadInt32();
                ActiveConnection.Origin = (ConnectionOrigin)originInt;
                ActiveConnection.IsOwned = reader.ReadBoolean();
            }
        }
        #endregion
    }
}
