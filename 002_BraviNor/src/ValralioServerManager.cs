/*
 * Keeps the media servers known for an account, keyed by server id, and tracks which one is
 * active. Refresh drives the cycle: it bumps the discovery sequence numbers and cancels any
 * running tester and pending list request. It then fetches the app requirements once, possibly
 * raising MinimumServerVersion, requests the account's resource list, merges the server entries
 * and hands the sorted, non-obsolete servers to a ValralioServerTester. State moves from
 * Refreshing to Testing and back to None, raising StateChanged on each change, and Initialize must
 * run first because Current is null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;

namespace BraviNor
{
    ///
    /// A manager to help find and interact with available valralio servers.
    ///
    public class ValralioServerManager
    {
        public static bool ForceRelayConnection { get; set; }

        /// <summary>
        /// Singleton instance; null until Initialize runs. Calling Initialize again replaces it
        /// with a fresh manager that has an empty server list and reset flags.
        /// </summary>
        public static ValralioServerManager Current
        {
            get
            {
                return current;
            }
        }

        /// <summary>
        /// Incremented by every Refresh and stamped onto connections built in MergeServers as
        /// DiscoverySequenceNumber. Since the entry there is never null, connections always receive
        /// the server number.
        /// </summary>
        private ulong serverDiscoverySequenceNumber;
        private ulong playerDiscoverySequenceNumber;
        /// <summary>
        /// The pending resource-list request, kept so Refresh and Clear can cancel it; the
        /// completion callback sets it back to null.
        /// </summary>
        private IRequestItem _serversRequest;
        /// <summary>
        /// Set on the first Refresh, so the requirements call runs once per manager instance; Clear
        /// does not reset it.
        /// </summary>
        private bool _hasCheckedRequirements;
        private ValralioServer _previousServer;
        private bool _notifiedReady;
        private static ValralioServerManager current;

        public event System.EventHandler ActiveServerChanged;

        public event System.EventHandler ConnectionTestComplete;

        private ValralioServersState _state;

        public event System.EventHandler StateChanged;

        public event System.EventHandler PreviousServerReady;

        private ValralioServerTester _serversTester;

        /// <summary>
        /// Guards _servers and the active server in MergeServer, RemoveServer and SetActiveServer.
        /// C# locks are re-entrant on one thread, which the nested calls rely on: RemoveServer
        /// calls SetActiveServer, which calls MergeServer. Servers and FindServer read the
        /// dictionary without taking it.
        /// </summary>
        private object thisLock = new object();
        private Dictionary<string, ValralioServer> _servers = new Dictionary<string, ValralioServer>();

        public static Version MinimumRelayServerVersion = new Version(0, 9, 12, 5);
        public static Version MinimumServerVersion = new Version(0, 9, 11, 5);
        public static readonly Version MinimumPlayerProtocolVersion = new Version(1, 0, 0, 0);

        private ValralioServerManager()
        {
        }

        public static void Initialize()
        {
            current = new ValralioServerManager();
            current.serverDiscoverySequenceNumber = 0;
            current.playerDiscoverySequenceNumber = 0;
        }

        public static bool PreferLocalConnections()
        {
            return true;
        }

        public void NotifyActiveConnectionChanged(ValralioConnection connection)
        {
        }

        /// <summary>
        /// Resets to an empty, idle manager. Connection resolution is cancelled on each known
        /// server before the dictionary is emptied, and a pending resource request is cancelled.
        /// ActiveServer becomes null, raising ActiveServerChanged if one was set.
        /// </summary>
        public void Clear()
        {
            List<ValralioServer> servers = Servers;
            if (servers.Count > 0)
            {
                servers.ForEach(s => s.CancelResolveConnections());
            }

            _servers.Clear();
            ActiveServer = null;

            if (_serversRequest != null)
            {
                _serversRequest.Cancel();
                _serversRequest = null;
            }

            State = ValralioServersState.None;
        }

        public bool CanUseServer(ValralioServer server)
        {
            return true;
        }
        /// <summary>
        /// Returns a new list on each call, so callers can sort or filter it, and servers can be
        /// removed while iterating it.
        /// </summary>
        public List<ValralioServer> Servers
        {
            get { return _servers.Values.ToList(); }
        }

        public void SetPreviousServer(ValralioServer server)
        {
            _previousServer = server;
        }

        /// <summary>
        /// Disposing the tester is the only step; State is not touched here.
        /// </summary>
        public void CancelRefresh()
        {
            if (_serversTester != null)
            {
                _serversTester.Dispose();
                _serversTester = null;
            }
        }

        /// <summary>
        /// Cancels the previous tester and pending request before starting anew, so at most one of
        /// each exists at a time.
        /// </summary>
        public void Refresh(bool forceTesting)
        {
            serverDiscoverySequenceNumber++;
            playerDiscoverySequenceNumber++;

            if (_serversTester != null)
            {
                _serversTester.Dispose();
                _serversTester = null;
            }

            State = ValralioServersState.Refreshing;

            // Taken before the requirements call, so on the first refresh the logged discovery
            // time includes that call.
            var startDiscoverTime = DateTime.UtcNow;

            if (_serversRequest != null)
            {
                _serversRequest.Cancel();
                _serversRequest = null;
            }

            if (!_hasCheckedRequirements)
            {
                _hasCheckedRequirements = true;
                ServiceRequests.GetRequirements(delegate(IRequestBase reqRequest, WebJsonResult<AppRequirements> reqResult)
                {
                    Version minimumRequestVersion = null;

                    if (reqResult.IsSuccessful && reqResult.Item != null)
                    {
                        minimumRequestVersion = reqResult.Item.MinimumVersion;
                    }

                    if (minimumRequestVersion > MinimumServerVersion)
                    {
                        MinimumServerVersion = minimumRequestVersion;
                    }
                    // Discovery starts only inside the requirements callback, so any raised
                    // minimum is in place before servers are sorted.
                    StartDiscoverAndRefresh(startDiscoverTime, forceTesting);
                });
            }
            else
            {
                StartDiscoverAndRefresh(startDiscoverTime, forceTesting);
            }
        }

        private void StartDiscoverAndRefresh(DateTime startDiscoverTime, bool forceTesting)
        {
            // Lists resources with the account access token, not any per-server token.
            var client = PlexClient.FromMyPlexAccessToken(AccessToken);

            _serversRequest = client.GetContainerAsyncNoCache("/pms/resources.xml", delegate(IRequestBase request, ValralioMediaServerResult result)
            {
                _serversRequest = null;

                if (result.IsSuccessful)
                {
                    // Keeps only resources whose provides value equals "server" ignoring case;
                    // other provides values are dropped.
                    List<PlexItem> servers = result.Container.Children.Where(resource => resource.Get("provides").Equals("server", StringComparison.OrdinalIgnoreCase)).ToList();

                    MergeServers(servers);

                    TestServersConnections(forceTesting);
                }
                else
                {
                    // A failed listing returns State to None without testing, so
                    // ConnectionTestComplete is not raised for it.
                    State = ValralioServersState.None;
                }

                TimeSpan discoveryTime = DateTime.UtcNow - startDiscoverTime;
                LoggerHelper.Info(string.Format("Took {0} ms to discover", discoveryTime.TotalMilliseconds));
            }, true, false);
        }

        /// <summary>
        /// Reconciles _servers with the latest resource list. Entries are deduplicated by
        /// clientIdentifier, and usable ones become ValralioServer objects with one connection per
        /// address, merged into existing entries. Known servers whose id is absent from the list
        /// are removed.
        /// </summary>
        private void MergeServers(List<PlexItem> newServers)
        {
            var serverById = new Dictionary<string, PlexItem>();

            // First merge a list of all new servers, making sure we only have one
            // entry for a particular machine identifier.
            foreach (var newServer in newServers)
            {
                string key = newServer.Get("clientIdentifier");

                PlexItem oldServer;

                // Keeps the newest entry per id: entries with updatedAt 100 and then 200 end with
                // the 200 one. On equal updatedAt, the first one seen stays.
                if (!serverById.TryGetValue(key, out oldServer) || newServer.Get<long>("updatedAt") > oldServer.Get<long>("updatedAt"))
                {
                    serverById[key] = newServer;
                }
            }

            // Puts the active server back into the dictionary when the new list names it but it is
            // missing, so its fresh entry is merged into that object rather than stored
            // separately.
            if (ActiveServer != null && serverById.ContainsKey(ActiveServer.Id) && !_servers.ContainsKey(ActiveServer.Id))
            {
                MergeServer(ActiveServer);
            }

            // Add all the servers we know about
            foreach (var server in serverById.Values)
            {
                // Entries skipped here, by the id checks or as synced, still sit in serverById. So
                // an already known server with that id is not removed by the final loop either.
                if (server.NetworkConnections == null || server.NetworkConnections.Count == 0)
                {
                    continue;
                }

                string machineId = server.Get("clientIdentifier");
                if (string.IsNullOrEmpty(machineId) || machineId == PlexDefaultHttpHeaders.XPlexClientIdentifier)
                {
                    continue;
                }

                string versionString = server.Get("productVersion");
                Version version;
                // If parsing fails the version may be null; the relay check below treats null as
                // too old, and SortServers ranks it with the older servers.
                VersionParser.TryParse(versionString, out version);

                bool owned = server.Get<int>("owned") != 0;
                bool accessible = server.NetworkConnections.Count > 0 && server.Get<int>("synced") != 0;

                // With this early exit, accessible is always false further down, so the MyValralio
                // connection type is never assigned here.
                if (accessible)
                {
                    // Synced servers are not added.
                    continue;
                }

                string accessToken = server.Get("accessToken");

                // Servers without their own token fall back to the account token only when owned;
                // a shared server without one keeps the null or empty value.
                if (string.IsNullOrEmpty(accessToken))
                {
                    if (owned)
                    {
                        accessToken = AccessToken;
                    }
                }

                var entry = new ValralioServer
                {
                    Name = server.Get("name"),
                    Id = machineId,
                    Version = version,
                    Product = server.Get("product"),
                    SourceTitle = server.Get("sourceTitle"),
                    MachineIdentifier = server.Get("clientIdentifier"),
                    OwnerId = server.Get("sourceTitle"),
                    OwnerNumericId = server.Get("ownerId"),
                    CanRelay = (server.Get("presence") == "1")
                };

                if (entry.CanRelay)
                {
                    if (entry.Version == null || entry.Version < MinimumRelayServerVersion)
                    {
                        entry.CanRelay = false;
                    }
                }

                foreach (BraviNorworkConnection networkConnection in server.NetworkConnections)
                {
                    if (networkConnection.Uri == null)
                    {
                        continue;
                    }

                    // Flags are checked in order, so an address marked both local and relay is
                    // typed Local.
                    ValralioConnectionType type;
                    if (accessible)
                    {
                        type = ValralioConnectionType.MyValralio;
                    }
                    else if (networkConnection.IsLocal)
                    {
                        type = ValralioConnectionType.Local;
                    }
                    else if (networkConnection.IsRelay)
                    {
                        type = ValralioConnectionType.Relay;
                    }
                    else
                    {
                        type = ValralioConnectionType.Remote;
                    }

                    var connection = new ValralioConnection(networkConnection.Uri)
                    {
                        AccessToken = accessToken,
                        Device = entry,
                        Type = type,
                        Origin = ConnectionOrigin.MyValralio,
                        OriginMediaServerId = string.Empty,
                        IsOwned = owned,
                        DiscoverySequenceNumber = (entry != null) ? serverDiscoverySequenceNumber : playerDiscoverySequenceNumber
                    };
                    entry.AddConnection(connection);
                }
                // MergeServer may fold this new entry into an existing object with the same id, so
                // the stored instance, not entry, is what stays in _servers.
                MergeServer(entry);
            }

            // Remove any that didn't get mentioned.
            foreach (var server in Servers.ToList())
            {
                // Known servers missing from the deduplicated list are removed; RemoveServer also
                // picks a new active server when needed.
                if (!serverById.ContainsKey(server.Id))
                {
                    RemoveServer(server);
                }
            }
        }

        /// <summary>
        /// Only a different object changes anything, so passing the current instance again does
        /// nothing. An unavailable server gets a connection picked without a test, preferring local
        /// addresses, and an unknown server is added to _servers. If a different object with the
        /// same id is already stored, it is not replaced, so ActiveServer and the stored entry are
        /// then separate instances. ActiveServerChanged handlers run while the lock is held.
        /// </summary>
        public void SetActiveServer(ValralioServer server)
        {
            if (server != null && !CanUseServer(server))
            {
                LoggerHelper.Error(string.Format("The server version must be {0} or newer in order to be set as the active server", MinimumServerVersion));
                throw new PlexException("The server version must be {0} or newer in order to be set as the active server", MinimumServerVersion.ToString());
            }

            lock (thisLock)
            {
                if (!object.ReferenceEquals(ActiveServer, server))
                {
                    ActiveServer = server;

                    // If it is unavailable, pick a connection without testing
                    if (server != null && server.IsUnavailable)
                    {
                        server.ChooseActiveConnectionNoTest(PreferLocalConnections(), true);
                    }

                    if (server != null && _servers.ContainsKey(server.Id) == false)
                    {
                        MergeServer(server);
                    }
                }
            }
        }

        public ValralioServer FindServer(string id, bool alsoShared)
        {
            // Returns null for a null, empty or unknown id; with alsoShared false, a shared server
            // is hidden as well.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            ValralioServer entry;
            if (_servers.TryGetValue(id, out entry) && !alsoShared)
            {
                // Impose some additional restrictions if not includeShared
                if (entry.IsShared)
                {
                    entry = null;
                }
            }

            return entry;
        }

        /// <summary>
        /// A server qualifies only if it has an active connection and that connection lacks the
        /// Secondary capability flag.
        /// </summary>
        public bool CanSetServerActive(ValralioServer server)
        {
            return (CanUseServer(server) == true && server.ActiveConnection != null && ((server.ActiveConnection.Capabilities & ConnectionCapabilities.Secondary) == 0));
        }

        public string AccessToken { get; set; }

        /// <summary>
        /// Picks the top of the SortServers order among non-obsolete servers; availability is not
        /// checked here, unlike the replacement choice in RemoveServer.
        /// </summary>
        public ValralioServer GetFirstPerferredServer()
        {
            List<ValralioServer> usableServers = Servers.Where(s => !s.IsObsolete).ToList();

            if (usableServers.Count > 0)
            {
                SortServers(usableServers);

                return usableServers.FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// Setting the same value again raises nothing; StateChanged fires only on an actual
        /// change.
        /// </summary>
        public ValralioServersState State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    if (StateChanged != null)
                    {
                        StateChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Every required predicate must hold: usable, primary, available, owned rather than
        /// shared, not obsolete, and able to transcode the requested type. Only video and music are
        /// checked; any other type passes. The optional criteria are listed in order: a local
        /// server first, then the current active server.
        /// </summary>
        public ValralioServer ChooseServerForTranscode(MediaType type)
        {
            return new ComparisonEngine<ValralioServer>(this.Servers)
            {
                RequiredCriteria = new Func<ValralioServer, bool>[]
                {
                    server => server.IsUsable,
                    server => server.IsPrimary,
                    server => server.IsAvailable,
                    server => !server.IsShared,
                    server => !server.IsObsolete,
                    server =>
                        {
                            switch (type)
                            {
                                case MediaType.Video:
                                    return server.CanTranscodeVideo;
                                case MediaType.Music:
                                    return server.CanTranscodeAudio;
                                default:
                                    return true;
                            }
                        }
                },
                OrderedOptionalCriteria = new Func<ValralioServer, bool>[]
                {
                    server => server.IsLocal,
                    server => server.Id == GetActiveServerId()
                }
            }
            .Choose();
        }

        /// <summary>
        /// Fires at most once per manager, because _notifiedReady is never cleared in this class.
        /// </summary>
        internal void RaisePreviousServerReady()
        {
            if (!_notifiedReady)
            {
                _notifiedReady = true;

                if (PreviousServerReady != null)
                {
                    PreviousServerReady(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Orders servers by four rules in turn: owned before shared, then versions at or above
        /// MinimumServerVersion before older or unknown ones, then relay-connected before not, then
        /// by name. For example, an owned "Zed" comes before a shared "Alpha", and two owned
        /// current servers with the same relay state fall back to name order.
        /// </summary>
        private void SortServers(List<ValralioServer> servers)
        {
            servers.Sort(delegate(ValralioServer a, ValralioServer b)
            {
                // Prefer servers we own, before servers that were shared
                if (a.IsShared && !b.IsShared)
                {
                    return 1;
                }

                if (b.IsShared && !a.IsShared)
                {
                    return -1;
                }

                // Prefer new servers to older servers.
                var aNew = (a.Version >= MinimumServerVersion);
                var bNew = (b.Version >= MinimumServerVersion);

                if (aNew && !bNew)
                {
                    return -1;
                }

                if (!aNew && bNew)
                {
                    return 1;
                }

                // Prefer servers with relay connections.
                if (a.IsRelayConnected && !b.IsRelayConnected)
                {
                    return -1;
                }
                if (b.IsRelayConnected && !a.IsRelayConnected)
                {
                    return 1;
                }

                // Then just sort by name.
                return a.Name.CompareTo(b.Name);
            });
        }

        /// <summary>
        /// With no servers left, this completes at once with Completed, returning State to None and
        /// raising ConnectionTestComplete. Otherwise the tester gets the sorted list and the
        /// previous server id, which is consumed here so a later refresh does not reuse it.
        /// </summary>
        private void TestServersConnections(bool force)
        {
            State = ValralioServersState.Testing;
            DateTime startTestingTime = DateTime.UtcNow;

            // Don't test the obsolete servers
            List<ValralioServer> servers = Servers.Where(s => !s.IsObsolete).ToList();

            if (servers == null || servers.Count == 0)
            {
                RaiseConnectionTestComplete(startTestingTime, ServersTestStatus.Completed);
                return;
            }

            SortServers(servers);

            string previousServerId = null;
            if (_previousServer != null)
            {
                previousServerId = _previousServer.Id;
                _previousServer = null;
            }
            _serversTester = new ValralioServerTester(force, previousServerId, servers);
        }

        /// <summary>
        /// Always returns State to None and logs the elapsed time, but ConnectionTestComplete is
        /// raised only for ServersTestStatus.Completed.
        /// </summary>
        internal void RaiseConnectionTestComplete(DateTime startTestingTime, ServersTestStatus status)
        {
            State = ValralioServersState.None;

            TimeSpan testingTime = DateTime.UtcNow - startTestingTime;
            LoggerHelper.Info(string.Format("Took {0} ms to test servers' connections", testingTime.TotalMilliseconds));
            if (status == ServersTestStatus.Completed && ConnectionTestComplete != null)
            {
                ConnectionTestComplete(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marks every connection of the removed entry unavailable. When no servers remain, the
        /// active server is cleared. When the removed object was active, the first available server
        /// in SortServers order takes over; if none is available, ActiveServer stays as it was.
        /// </summary>
        private void RemoveServer(ValralioServer server)
        {
            lock (thisLock)
            {
                ValralioServer e;

                if (_servers.TryGetValue(server.Id, out e))
                {
                    _servers.Remove(server.Id);

                    // Don't reuse this connection, it will be a new one
                    foreach (var connection in e.Connections)
                    {
                        connection.SetConnectionState(ConnectionState.Unavailable, null);
                    }

                    if (_servers.Count == 0)
                    {
                        SetActiveServer(null);
                    }
                    else if (object.ReferenceEquals(server, ActiveServer))
                    {
                        // Make sure it's no longer the active server and we
                        // get a new one.
                        List<ValralioServer> sorted = Servers.Where(s => !s.IsObsolete).ToList();

                        SortServers(sorted);

                        ValralioServer perferredServer = sorted.FirstOrDefault(s => s.IsAvailable);

                        if (perferredServer != null)
                        {
                            SetActiveServer(perferredServer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the first object stored for an id and merges later arrivals into it, so references
        /// to that object elsewhere see the updated data. The return value is always the stored
        /// object.
        /// </summary>
        private ValralioServer MergeServer(ValralioServer server)
        {
            lock (thisLock)
            {
                string key = server.Id;

                ValralioServer existingServer;

                if (_servers.TryGetValue(key, out existingServer))
                {
                    existingServer.Merge(server);

                    return existingServer;
                }

                _servers[server.Id] = server;

                return server;
            }
        }

        private string GetActiveServerId()
        {
            if (activeServer == null)
            {
                return null;
            }

            return activeServer.Id;
        }

        /// <summary>
        /// The setter is private, so only SetActiveServer and Clear change it, and
        /// ActiveServerChanged fires only when the reference actually changes.
        /// </summary>
        public ValralioServer ActiveServer
        {
            get { return activeServer; }
            private set
            {
                if (!object.ReferenceEquals(activeServer, value))
                {
                    activeServer = value;
                    if (ActiveServerChanged != null)
                    {
                        ActiveServerChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        private ValralioServer activeServer;
    }
}
