/*
 * Represents one address of a device and tracks whether it is reachable. TryTestConnectionAsync
 * runs one test through PlexClient at a time and queues each caller's callback onto it. On
 * completion, SetConnectionState records the result with a timestamp, reads capabilities from the
 * server's reply, lets the owning device re-choose its active connection and raises
 * ConnectionStateChanged. ShouldTestConnection uses the state and its age to decide when to test
 * again, and Write and Read persist the type, address and access token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;

namespace BraviNor
{
    public class ValralioConnection : IBinarySerializable
    {
        public static ValralioConnection FromAddress(string host, int port, ValralioConnectionType type = ValralioConnectionType.Local, string accessToken = null)
        {
			try
			{
				// Builds an http URI from host and port; a host that UriBuilder rejects gives null
				// instead of an exception.
				return new ValralioConnection { Address = new UriBuilder(Uri.UriSchemeHttp, host, port).Uri, Type = type, AccessToken = accessToken };
			}
			catch (UriFormatException)
			{
				// Shouldn't happen unless there's something wrong with the host.
				return null;
			}
        }

        private ConnectionState _state;
        /// <summary>
        /// Callbacks waiting on the running test; the list is non-empty while a test started here
        /// is in flight.
        /// </summary>
        private List<Action<ValralioConnection>> _testingCallbacks = new List<Action<ValralioConnection>>();
        internal TimeSpan stateLastSet;

        public ValralioConnection()
        {
            State = ConnectionState.Untested;
            // MaxValue marks a state that was never set, which StateAge passes through so every
            // age threshold counts as exceeded.
            stateLastSet = TimeSpan.MaxValue;
            Capabilities = ConnectionCapabilities.Unknown;
        }

        public ValralioConnection(Uri uri) : this()
        {
            Address = uri;
        }

        public string RelayErrorMessage { get; set; }
        public ValralioConnectionType Type { get; set; }
        public Uri Address { get; set; }
        public string AccessToken { get; set; }
        public ValralioDevice Device { get; set; }
        public bool IsOwned { get; set; }
        public int MaximumBitRate { get; set; }
        public ConnectionOrigin Origin { get; set; }
        public string OriginMediaServerId { get; set; }
        public ConnectionState State { get; set; }
        public ConnectionCapabilities Capabilities { get; set; }
        internal ulong DiscoverySequenceNumber { get; set; }

        public TimeSpan StateAge
        {
            get
            {
                if (stateLastSet == TimeSpan.MaxValue)
                {
                    return TimeSpan.MaxValue;
                }

                return RelativeClock.ElapsedTime - stateLastSet;
            }
        }

        public bool ShouldTestConnection(bool active)
        {
            if (IsTesting)
            {
                return false;
            }

            switch (State)
            {
                case ConnectionState.Untested:
                    return true;

                case ConnectionState.Available:
                    // Available connections are retested after 30 seconds whether or not they are
                    // active, e.g. a state age of 31 seconds returns true.
                    return active ? StateAge > TimeSpan.FromSeconds(30) :
                                    StateAge > TimeSpan.FromSeconds(30);
                case ConnectionState.Unavailable:
                    // An unavailable active connection is retested on every call not blocked by a
                    // running test; an inactive one waits two minutes.
                    return active ? true : StateAge > TimeSpan.FromMinutes(2);

                case ConnectionState.Unauthorized:
                    // Unauthorized waits ten minutes regardless of activity; untested and any
                    // other state test at once.
                    return StateAge > TimeSpan.FromMinutes(10);

                default:
                    return true;
            }
        }

        public virtual void Write(BinaryWriter writer)
        {
            // Field order here must match Read: type as int, then address, then access token.
            writer.Write((int)Type);
            writer.WriteString(Address.AbsoluteUri);
            writer.WriteString(AccessToken);
        }

        public virtual void Read(BinaryReader reader)
        {
            Type = (ValralioConnectionType)reader.ReadInt32();
            // new Uri throws UriFormatException if the stored text is not an absolute URI.
            Address = new Uri(reader.ReadString());
            AccessToken = reader.ReadString();
        }

        public bool IsLocalhost()
        {
            var host = Address.Host;
            return host == "127.0.0.1" || string.Compare(host, "localhost", StringComparison.OrdinalIgnoreCase) == 0;
        }

        public event EventHandler<ConnectionStateChangedArgs> ConnectionStateChanged;

        /// <summary>
        /// Test a connection asynchronously and return the request item. If another
        /// test is already in progress, this will callback that test as well.
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        public IRequestItem TryTestConnectionAsync(Action<ValralioConnection> callback)
        {
            // The callback is added before the count check, so the first caller sees a count of
            // one and starts the test, while later callers see more and share the running request
            // item.
            _testingCallbacks.Add(callback);

            if (_testingCallbacks.Count > 1)
            {
                // Someone else is already running the test. Just register the callback and return it.
                return _currentTest;
            }

            LoggerHelper.Info($"[{GetType().Name}] - Testing connection to {ExtensionMethods.SafeToString(Address)}");

            // We're currently testing at least.
            Interlocked.Increment(ref tests);
            var client = PlexClient.FromConnection(this, Type == ValralioConnectionType.Relay ? Timeouts.TestRelayConnection : Timeouts.TestConnection);
            // Every completion branch decrements the counter once, so IsTesting turns false after
            // any outcome, canceled included.
            _currentTest = client.TestAsync((request, result) =>
            {
				if(result.IsSuccessful)
				{
					Interlocked.Decrement(ref tests);
					SetConnectionState(ConnectionState.Available, result.Container);

					// Bitrate fields are read only on success; an unparsable value leaves
					// MaximumBitRate unchanged, though the reason message is still taken whenever
					// the bitrate string is non-empty.
					var maxBitrateString = result.Container.Get("maxUploadBitrate");
					if (!string.IsNullOrEmpty(maxBitrateString))
					{
						int maxBitrate;
						if (int.TryParse(maxBitrateString, out maxBitrate))
						{
							MaximumBitRate = maxBitrate;
						}

						RelayErrorMessage = result.Container.Get("maxUploadBitrateReasonMessage");
					}
				}
				else if(result.Error?.StatusCode == 401)
				{
					// A 401 marks the connection Unauthorized, which ShouldTestConnection retests
					// only after ten minutes; a result without an error does not match this
					// branch.
					Interlocked.Decrement(ref tests);
					SetConnectionState(ConnectionState.Unauthorized, null);
				}
				else if(!result.IsCanceled)
				{
					// A canceled test leaves the state unchanged, yet still runs and
					// clears the callbacks below.
					Interlocked.Decrement(ref tests);
					SetConnectionState(ConnectionState.Unavailable, null);
				}
				else
				{
					// No longer outstanding, so a later refresh may test again.
					Interlocked.Decrement(ref tests);
				}

                _currentTest = null;

                // Call the callbacks
                var callbacks = new List<Action<ValralioConnection>>(_testingCallbacks);
                // Cleared before invoking, so a callback that starts a new test runs that test.
                _testingCallbacks.Clear();
                // Each queued callback receives this connection, including the one from the caller
                // that started the test.
                callbacks.ForEach(a => a(this));
            });

            return _currentTest;
        }

        internal void SetConnectionState(ConnectionState state, ValralioContainer container)
        {
            // If ForceRelayConnection has been set then we treat any non-relay
            // connection as unavailable.
            if (ValralioServerManager.ForceRelayConnection &&
                state == ConnectionState.Available &&
                Type != ValralioConnectionType.Relay)
            {
                state = ConnectionState.Unavailable;
            }

            LoggerHelper.Info($"[{GetType().Name}] - Tested connection to {ExtensionMethods.SafeToString(Address)} as {state.ToString()}");

            var oldState = State;
            // Only an actual change updates the timestamp, capabilities, device and event; a
            // repeated state just logs, so StateAge counts from when the state was first reached,
            // not from the latest test.
            if (oldState != state)
            {
                State = state;
                stateLastSet = RelativeClock.ElapsedTime;

                if (state.IsAvailable())
                {
                    // Capabilities are recomputed from the reply only when entering an available
                    // state; otherwise the previous flags stay.
                    Capabilities = GetCapabilities(container);
                }

                // IsActiveConnection is read after State is updated; the device re-chooses when a
                // non-active connection becomes available or the active one becomes unavailable.
                if ((state.IsAvailable() && !IsActiveConnection) ||
                    (state.IsUnavailable() && IsActiveConnection))
                {
                    Device?.ChooseActiveConnectionNoTest(ValralioServerManager.PreferLocalConnections(), canKeepActive: true);
                }

                // The device is told about the reply only for the Available state with a container
                // present.
                if (Device != null && state == ConnectionState.Available && container != null)
                {
                    Device.OnConnectionTestedAvailable(this, container);
                }

                // Raised last, once the device has reacted, with both the old and the new state.
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedArgs { Connection = this, NewState = state, OldState = oldState });
            }
        }

        private static ConnectionCapabilities GetCapabilities(ValralioContainer container)
        {
            // Flags are OR'd from reply attributes, e.g. transcoderAudio=1 with
            // serverClass=secondary gives AudioTranscoder and Secondary;
            // transcoderActiveVideoSessions counts by presence alone, whatever its value.
            var result = ConnectionCapabilities.None;
            if (container.Get<int>("transcoderAudio") != 0)
            {
                result = result | ConnectionCapabilities.AudioTranscoder;
            }

            if (container.Has("transcoderActiveVideoSessions"))
            {
                result = result | ConnectionCapabilities.VideoTranscoder;
            }
            
            if (container.Get<int>("allowMediaDeletion") != 0)
            {
                result = result | ConnectionCapabilities.AllowMediaDeletion;
            }

            if (container.Get<int>("multiuser") != 0)
            {
                result = result | ConnectionCapabilities.Multiuser;
            }

            if (container.Get("serverClass") == "secondary")
            {
                result = result | ConnectionCapabilities.Secondary;
            }

            return result;
        }

        /* Computed properties */
        public bool IsTesting
        {
            // A nonzero counter means a test is outstanding.
            get { return tests != 0; }
        }

        public bool IsAvailable
        {
            get { return State.IsAvailable(); }
        }

        public bool IsActiveConnection
        {
            // Identity is by reference, so an equal but separate connection object is not active.
            get { return Device != null && Object.ReferenceEquals(Device.ActiveConnection, this); }
        }

        public bool IsMyPlex
        {
            get { return Type == ValralioConnectionType.MyValralio; }
        }

        public bool IsLocalServer
        {
            get { return Type == ValralioConnectionType.Local; }
        }

        public bool IsRemoteServer
        {
            get { return Type == ValralioConnectionType.Remote; }
        }

        public bool IsLocalOrOwnedServer
        {
            get { return IsLocalServer || IsOwned; }
        }

        public bool IsMultiuserServer
        {
            get { return ConnectionCapabilitiesExtensions.HasFlag(Capabilities, ConnectionCapabilities.Multiuser); }
        }

        public bool IsPrimaryServer
        {
            // Primary means only that the Secondary flag is absent.
            get { return !ConnectionCapabilitiesExtensions.HasFlag(Capabilities, ConnectionCapabilities.Secondary); }
        }

        public bool IsSecondaryServer
        {
            get { return ConnectionCapabilitiesExtensions.HasFlag(Capabilities, ConnectionCapabilities.Secondary); }
        }

        public bool IsSelf
        {
            get { return false; }
        }

        public bool HasPlayers
        {
            // Players need a server that is primary and either local or marked owned.
            get { return IsPrimaryServer && IsLocalOrOwnedServer; }
        }

        public bool CanTranscodeVideo
        {
            get { return ConnectionCapabilitiesExtensions.HasFlag(Capabilities, ConnectionCapabilities.VideoTranscoder); }
        }

        public bool CanTranscodeAudio
        {
            get { return ConnectionCapabilitiesExtensions.HasFlag(Capabilities, ConnectionCapabilities.AudioTranscoder); }
        }

        /* Connection Testing */
        private IRequestItem _currentTest;
        /// <summary>
        /// Changed with Interlocked: incremented when a test starts and decremented once when it
        /// completes.
        /// </summary>
        private int tests = 0;

        /* Takes over the address, access token and type of another connection */
        internal void Merge(ValralioConnection connection)
        {
            // Only address, token and type are taken over; the state, its timestamp, the
            // capabilities and the device stay as they were.
            Address = connection.Address;
            AccessToken = connection.AccessToken;
            Type = connection.Type;
        }
    }
}
