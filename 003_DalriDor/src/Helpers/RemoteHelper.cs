/*
 * Runs the console's end of a remote-control protocol. A long-poll loop asks a local server's
 * proxy for pending commands, and each command is sent to focus-navigation, playback, shuffle and
 * repeat, or play-queue handlers and then acknowledged. The same proxy receives XML timelines that
 * report video, music or photo playback state. StartRemoteLongPolling sets RemotePollingStarted,
 * starts the loop and registers the device with the account service, and StopRemoteLongPolling
 * clears the flag and cancels the request in flight. CurrentCommand, LastCommand and
 * _playMediaToken are shared state: processing writes them, and the timeline senders read them for
 * the command ID, the controller's client identifier, a fallback connection and a token.
 */
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xbox.Controls;
using Microsoft.Xbox.Controls.Primitives;
using BraviNor;
using DalriDor.Core;
using DalriDor.Pages;
using DalriDor.Tiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using Microsoft.Xbox.Input;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using Hub = IdentityMine.Xbox.Presentation.Controls.Hub;
using Rune = Microsoft.Xbox.Controls.Rune;

namespace DalriDor.Helpers
{
    /// <summary>
    /// Reached through Instance, which creates the object on first read and returns the same object
    /// afterwards. All polling, command and timeline state lives on that one object.
    /// </summary>
    public class RemoteHelper
    {
        private static RemoteHelper instance;
        /// <summary>
        /// Lazily created: the first get builds the object and later gets return the stored
        /// reference.
        /// </summary>
        public static RemoteHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RemoteHelper();
                }

                return instance;
            }
        }

        /// <summary>
        /// Keeps the poll loop alive. Each poll callback checks it before scheduling the next poll.
        /// RemoteLongPolling clears it when a precondition fails, so a later StartRemoteLongPolling
        /// call can begin the loop again.
        /// </summary>
        public bool RemotePollingStarted { get; set; }
        /// <summary>
        /// The poll request in flight, or null. The request's own callback sets it back to null, so
        /// a non-null value means a poll is still open on the server.
        /// </summary>
        private IRequestItem _activePollRequest;

        /// <summary>
        /// Raised with a null sender for every processed command, carrying the raw command path. It
        /// fires before the command is dispatched, so it also fires for commands that turn out to
        /// be ignored.
        /// </summary>
        public event EventHandler<RemoteCommandEventArgs> OnRemoteCommand;
        /// <summary>
        /// ProcessCommand sets this to the newest command and moves the previous one into
        /// LastCommand. The timeline senders read commandID, clientIdentifier and queryContainerKey
        /// from it.
        /// </summary>
        public PlexItem CurrentCommand { get; set; }
        public PlexItem LastCommand { get; set; }

        /// <summary>
        /// Receives video and photo playback commands as a path plus a number. The number is the
        /// seek offset in milliseconds for seekTo, a stream ID for setStreams, and 0 otherwise.
        /// </summary>
        public Action<string, Double> RemoteCommandAction { get; set; }

        /// <summary>
        /// Ends the poll loop. Calling it when the loop is not running does nothing.
        /// </summary>
        public void StopRemoteLongPolling()
        {
            if (!RemotePollingStarted)
                return;

            // The flag is cleared before the cancel. A cancelled poll's callback re-polls while
            // the flag is still true, so cancelling first would start a new poll immediately.
            RemotePollingStarted = false;

            if (_activePollRequest != null)
            {
                _activePollRequest.Cancel();
                _activePollRequest = null;
            }
        }

        /// <summary>
        /// Starting twice is a no-op. The flag is set before the first poll, because
        /// RemoteLongPolling and its callback both read it.
        /// </summary>
        public void StartRemoteLongPolling()
        {
            if (RemotePollingStarted)
                return;

            RemotePollingStarted = true;

            // The first poll may clear the flag at once if no gamer is signed in, no account or
            // server exists, or no local server is found. The device is published whether or not
            // polling actually began.
            RemoteLongPolling();
            PublishToPlexTv();
        }

        /// <summary>
        /// Registers this device with the account service by a fire-and-forget PUT to
        /// /devices/{clientIdentifier}?proxiedBy={serverMachineId}. The response is ignored. When
        /// no current server is selected, proxiedBy is sent empty, which makes the request
        /// identical to UnpublishToPlexTv's.
        /// </summary>
        private void PublishToPlexTv()
        {
            string serverId = String.Empty;
            PlexClient plexTvClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
            if (MainViewModel.Instance.Account.CurrentServer != null)
            {
                serverId = MainViewModel.Instance.Account.CurrentServer.MachineIdentifier;
            }

            String pathDevice = String.Format("/devices/{0}?proxiedBy={1}", PlexDefaultHttpHeaders.XPlexClientIdentifier, serverId);
            if (plexTvClient != null)
            {
                plexTvClient.SendCustomRequestAsync(pathDevice, "PUT", delegate(IRequestBase request, EmptyWebResult result) { });
            }
        }

        /// <summary>
        /// Sends the same device PUT with an empty proxiedBy value. It uses an empty callback, and
        /// the request is skipped when no client can be made from the account token.
        /// </summary>
        private void UnpublishToPlexTv()
        {
            PlexClient plexTvClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
            String pathDevice = String.Format("/devices/{0}?proxiedBy={1}", PlexDefaultHttpHeaders.XPlexClientIdentifier, String.Empty);
            if (plexTvClient != null)
            {
                plexTvClient.SendCustomRequestAsync(pathDevice, "PUT", delegate(IRequestBase request, EmptyWebResult result) { });
            }
        }

        /// <summary>
        /// Chooses the server whose proxy carries remote commands. The current server is kept only
        /// if it is available, local and not relay-connected. Otherwise the first server in
        /// AvailableServers that meets all three conditions is used. The result is null when none
        /// qualifies or the chosen entry has no Server. A timeout is applied only when one is
        /// given: polling passes 90 seconds, while responses and timelines use the client's
        /// default.
        /// </summary>
        private PlexClient GetLocalProxyClient(TimeSpan? timeout = null)
        {
            var candidateServer = MainViewModel.Instance.Account.CurrentServer;
            if( candidateServer == null || !candidateServer.IsAvailable || ! candidateServer.IsLocal || candidateServer.IsRelayConnected)
            {
                // Loop for best server
                candidateServer = MainViewModel.Instance.Account.AvailableServers.FirstOrDefault(s => s.IsAvailable && s.IsLocal && !s.IsRelayConnected);
            }

            if (candidateServer != null && candidateServer.Server != null)
            {
                // use 90 seconds timeout for remote proxy polling
                if (timeout != null)
                {
                    return PlexClient.FromServer(candidateServer.Server, timeout.Value);
                }

                return PlexClient.FromServer(candidateServer.Server);
            }

            return null;
        }

        /// <summary>
        /// Issues one long poll and chains the next from its callback. Every precondition failure
        /// except a disabled remote connection also clears RemotePollingStarted.
        /// </summary>
        private void RemoteLongPolling()
        {
            // With remote connections turned off, this returns without touching
            // RemotePollingStarted, so the flag stays set and a later StartRemoteLongPolling call
            // returns early.
            if (!AppRunConfig.RemoteConnection)
                return;

            // Needs at least one profile signed in to Live. Otherwise the loop stops and must be
            // restarted explicitly.
            if (HasSomeSignedInGamer() == false)
            {
                RemotePollingStarted = false;
                return;
            }

            if (MainViewModel.Instance.Account == null || MainViewModel.Instance.Account.CurrentServer == null)
            {
                RemotePollingStarted = false;
                return;
            }

            // Any account status other than SignedIn stops the loop, including states that may
            // later become signed in.
            if (MainViewModel.Instance.Account.Status != ValralioAccountStatusKind.SignedIn )
            {
                RemotePollingStarted = false;
                return;
            }

            // Use local server address (non-relay)
            var localServerClient = GetLocalProxyClient(TimeSpan.FromSeconds(90));
            // No local, non-relay server is available, so there is no proxy to poll.
            if (localServerClient == null)
            {
                // Nothing available, stop polling
                RemotePollingStarted = false;
                return;
            }

            // Cancel any pending poll request
            if (_activePollRequest != null)
            {
                // An open poll is cancelled instead of doubled. Its callback then sees IsCanceled
                // and, while the flag holds, calls back in here with the slot already cleared,
                // which lets the fresh poll go out.
                _activePollRequest.Cancel();
                return;
            }

            // Declares the client's protocol capabilities to the proxy. The random 32-hex-digit
            // suffix from the "N" GUID format makes every poll URL unique, so no intermediate
            // cache can answer it.
            string pathCommand = "/player/proxy/poll?deviceClass=stb&protocolCapabilities=timeline,playback,navigation,mirror,playqueues&protocolVersion=1&X-Plex-No-Cache=" + Guid.NewGuid().ToString("N"); ;

            // The returned request is stored at once so that Stop or a later call can cancel it
            // while it waits.
            _activePollRequest = localServerClient.GetContainerAsyncNoCache(pathCommand, (req, res) =>
            {
                // Cleared before anything else so that the re-poll below does not reach the
                // cancel-and-return branch.
                _activePollRequest = null;

                if (res.IsSuccessful)
                {
                    // Each child of the response container is one command, handled in server
                    // order. ProcessCommand catches everything, so one failing command does not
                    // stop the rest.
                    foreach (PlexItem command in res.Container.Children)
                    {
                        ProcessCommand(command);
                    }
                }

                // Re-polls only while remote connections are enabled and no Stop has happened. A
                // cancellation counts as a reason to re-poll at once, because cancels also come
                // from the restart path above.
                if (AppRunConfig.RemoteConnection && RemotePollingStarted)
                {
                    // After a failure the next poll waits a little, so an unreachable server is not polled in a tight loop.
                    if (res.IsSuccessful || res.IsCanceled)
                    {
                        RemoteLongPolling();
                    }
                    else
                    {
                        // The flag is checked again when the timer fires, so a Stop during the
                        // 5-second wait still ends the loop.
                        DispatcherTimerHelper.On(TimeSpan.FromSeconds(5), () => { if (RemotePollingStarted) RemoteLongPolling(); });
                    }
                }
            },
            false,
            false);
        }

        /// <summary>
        /// True as soon as any signed-in profile is also signed in to Live. A null or empty
        /// collection gives false.
        /// </summary>
        private bool HasSomeSignedInGamer()
        {
            SignedInGamerCollection gamers = Gamer.SignedInGamers;

            if (gamers != null && gamers.Count > 0)
            {
                for (int i = 0; i < gamers.Count; i++)
                {
                    SignedInGamer g = gamers[i];
                    if (g.IsSignedInToLive)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Command paths are matched with string Contains, so a path that is a prefix of another
        /// must be tested after the longer one. For example, Play ("/player/playback/play") is
        /// contained in PlayMedia, which is why PlayMedia is always checked first.
        /// </summary>
        public const String SetParameters = "/player/playback/setParameters";
        public const String SetStreams = "/player/playback/setStreams";

        #region Video commands
        public const String SeekTo = "/player/playback/seekTo";
        public const String RefreshPlayQueue = "/player/playback/refreshPlayQueue";
        public const String PlayMedia = "/player/playback/playMedia";
        public const String Pause = "/player/playback/pause";
        public const String Play = "/player/playback/play";
        public const String SkipNext = "/player/playback/skipNext";
        public const String SkipPrevious = "/player/playback/skipPrevious";
        public const String Stop = "/player/playback/stop";
        public const String SkipTo = "/player/playback/skipTo";
        public const String StepBack = "/player/playback/stepBack";
        public const String StepForward = "/player/playback/stepForward";
        #endregion

        #region Navigation commands
        public const String MirrorDetails = "/player/mirror/details";
        public const String MoveRight = "/player/navigation/moveRight";
        public const String MoveLeft = "/player/navigation/moveLeft";
        public const String MoveDown = "/player/navigation/moveDown";
        public const String MoveUp = "/player/navigation/moveUp";
        public const String Select = "/player/navigation/select";
        public const String GoBack = "/player/navigation/back";
        public const String GoHome = "/player/navigation/home";
        public const String Music = "/player/navigation/music";
        #endregion

        /// <summary>
        /// These two are command attribute names, not paths. ProcessCommand also appends one of
        /// them as "?name" to a setStreams path, so RemoteCommandAction can tell which kind of
        /// stream ID it receives.
        /// </summary>
        public const String SetAudioStreams = "queryAudioStreamID";
        public const String SetSubtitlestream = "querySubtitleStreamID";
        public const String FromRemote = "FromRemote";

        /// <summary>
        /// Parsed case-insensitively from the command's queryType. The lowercase member names match
        /// the values on the wire, and Unknown is the fallback when parsing fails.
        /// </summary>
        public enum RemoteCommandType
        {
            Unknown,
            video,
            music,
            photo
        }

        /// <summary>
        /// StringWriter reports UTF-16 as its encoding, which XmlWriter then writes into the XML
        /// declaration. This override makes the declaration say UTF-8 for the serialized timelines.
        /// </summary>
        private class StringWriterUtf8 : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

        /// <summary>
        /// Builds a client for the media server named inside a command, not the console's own
        /// server. Protocol, host, port, machine identifier and token are all read from the
        /// command's query attributes.
        /// </summary>
        private PlexClient GetClientFromCommand(PlexItem command)
        {
            var commandProtocol = command.Get("queryProtocol");
            var commandHost = command.Get("queryAddress");
            var commandPort = command.Get<int>("queryPort");
            var commandMachinerIdentifier = command.Get("queryMachineIdentifier");

            // APPLE TV: this command was sent in HTTP from AppleTV
            // tell the player to fallback to HTTP.
            if (String.IsNullOrEmpty(commandProtocol))
            {
                // With no protocol given, plain HTTP is assumed.
                commandProtocol = "http";
            }
            else if (commandProtocol.ToLower() == "https" &&
                commandHost.EndsWith(".plex.direct", StringComparison.OrdinalIgnoreCase))
            {
                // An HTTPS host ending in the .plex.direct suffix is rewritten to a dotted form
                // from its first label, and the protocol drops to HTTP. For example, the host
                // aa-bb-cc.x.plex.direct becomes aa.bb.cc, then the scheme becomes http. A host
                // whose first character is the dot keeps its name but still switches to HTTP.
                var index = commandHost.IndexOf(".");
                if (index > 0)
                {
                    commandHost = commandHost.Substring(0, index).Replace('-', '.');
                }

                commandProtocol = "http";
            }

            UriBuilder commandUriBuilder = null;
            // A port of zero or less is left out, so UriBuilder uses the scheme's default port.
            if (commandPort > 0)
            {
                commandUriBuilder = new UriBuilder(commandProtocol, commandHost, commandPort);
            }
            else
            {
                commandUriBuilder = new UriBuilder(commandProtocol, commandHost);
            }

            // The connection type starts as Local. It becomes Remote for hosts containing either
            // of the two service domains tested below. Otherwise it copies the type of a known
            // owned server's connection whose host exactly equals the command host, and stays
            // Local when no such server or connection is found.
            var connectionType = ValralioConnectionType.Local;
            // The only valid connectionType are Local (1) and Remote (2)
            // try to figure out the connection is a local connection
            if (commandHost.Contains("plexapp.com") || commandHost.Contains("plex.tv"))
            {
                // it should be a relay address
                connectionType = ValralioConnectionType.Remote;
            }
            else
            {
                // try to find the server with a matching machine identifier
                var opsServer = ValralioServerManager.Current.FindServer(commandMachinerIdentifier, true);
                if (opsServer != null && opsServer.IsOwned)
                {
                    // then valid both host and port matched a remote connection
                    var matchingConnection = opsServer.Connections.FirstOrDefault(c => c.Address.Host == commandHost);
                    if (matchingConnection != null)
                    {
                        connectionType = matchingConnection.Type;
                    }
                }
            }

            // The command's queryToken becomes the access token, so requests to that server use
            // the controller's credentials.
            ValralioConnection connection = new ValralioConnection(commandUriBuilder.Uri)
            {
                AccessToken = command.Get("queryToken"),
                Type = connectionType
            };

            // Timeline reports and mirror or play requests go through this client.
            return PlexClient.FromConnection(connection);
        }

        /// <summary>
        /// Dispatches one polled command. Anything thrown anywhere in the body is swallowed, and
        /// because the acknowledgement comes last, a throw also means no response is sent for that
        /// command.
        /// </summary>
        private void ProcessCommand(PlexItem command)
        {
            try
            {

                // Keeps the previous command so that ProcessNavigationCommand can drop a repeated
                // mirror request.
                LastCommand = CurrentCommand;
                CurrentCommand = command;

                // The machine identifier is only ever overwritten, never cleared, so an earlier
                // value survives commands that omit it and keeps appearing in the timelines.
                if (!string.IsNullOrEmpty(command.Get("queryMachineIdentifier")))
                {
                    MainViewModel.Instance.RemoteMachineId = command.Get("queryMachineIdentifier");
                }

                string path = command.Get("path");
                // The delegate is copied to a local first, so a subscriber removed between the
                // null check and the call cannot cause a null invocation.
                var handler = OnRemoteCommand;
                if (handler != null)
                {
                    handler(null, new RemoteCommandEventArgs(path));
                }

                // Navigation commands take a separate path. ProcessNavigationCommand sends its own
                // response, so the return here prevents a second acknowledgement from the end of
                // this method.
                if (path.Contains(MirrorDetails) || path.Contains(MoveRight) || path.Contains(MoveLeft) || path.Contains(MoveDown) || path.Contains(MoveUp) || path.Contains(Select) || path.Contains(GoHome) || path.Contains(GoBack) || path.Contains(Music))
                {
                    if (path.Contains(MirrorDetails))
                    {
                        // Any open dialog is closed before a mirror navigation so that the details
                        // page is not opened underneath it.
                        MainViewModel.Instance.CloseDialog<ModalContentBase>(true);
                    }

                    ProcessNavigationCommand(command);
                    return;
                }

                RemoteCommandType remoteCommandType = RemoteCommandType.Unknown;

                try
                {
                    // Enum.Parse throws on a null, empty or unknown queryType, which maps to
                    // Unknown. Numeric text also parses, so "1" yields video.
                    remoteCommandType = (RemoteCommandType)Enum.Parse(typeof(RemoteCommandType), command.Get("queryType"), true);
                }
                catch
                {
                    remoteCommandType = RemoteCommandType.Unknown;
                }

                // When the type is Unknown, none of the branches run, but the command is still
                // acknowledged below.
                if (remoteCommandType == RemoteCommandType.video)
                {
                    if (path.Contains(PlayMedia))
                    {
                        try
                        {
                            // A failure while starting video playback is ignored, so the command
                            // is still acknowledged.
                            OnPlayMedia(command, remoteCommandType);
                        }
                        catch
                        {
                        }
                    }
                    else if (path.Contains(Stop) || path.Contains(Play) || path.Contains(Pause) || path.Contains(SkipNext) ||
                                path.Contains(SkipPrevious) || path.Contains(SeekTo) || path.Contains(SetStreams) || path.Contains(StepForward) || path.Contains(StepBack))
                    {
                        // Holds the numeric argument for RemoteCommandAction: an offset, a stream
                        // ID, or 0.
                        double seekToMilliseconds = 0;

                        if (path.Contains(SeekTo))
                        {
                            seekToMilliseconds = Convert.ToDouble(command.Get("queryOffset"));
                        }

                        if (path.Contains(SetStreams))
                        {
                            // A subtitle stream takes precedence over an audio stream. For
                            // example, querySubtitleStreamID=7 sends
                            // "/player/playback/setStreams?querySubtitleStreamID" with the value
                            // 7. If neither attribute is set, the plain path goes out with 0.
                            var subtitleStreamID = command.Get(SetSubtitlestream);
                            if (!string.IsNullOrEmpty(subtitleStreamID))
                            {
                                path += "?" + SetSubtitlestream;
                                seekToMilliseconds = Convert.ToDouble(subtitleStreamID);
                            }
                            else if (!string.IsNullOrEmpty(subtitleStreamID = command.Get(SetAudioStreams)))
                            {
                                path += "?" + SetAudioStreams;
                                seekToMilliseconds = Convert.ToDouble(subtitleStreamID);
                            }
                        }

                        // Without a registered action, transport commands are dropped but still
                        // acknowledged.
                        if (RemoteCommandAction != null)
                        {
                            RemoteCommandAction(path, seekToMilliseconds);
                        }
                    }
                    else if (path.Contains(RefreshPlayQueue))
                    {
                        string playQueueId = command.Get("queryPlayQueueID");
                        // The refresh reloads the video queue whose ID the controller sent.
                        PlayQueueHelper.RefreshVideoQueue(playQueueId);
                    }
                }
                else if (remoteCommandType == RemoteCommandType.music)
                {
                    if (path.Contains(PlayMedia))
                    {
                        // Unlike the video and photo branches, this call has no inner catch. If it
                        // throws, the outer catch runs and the response is skipped.
                        OnPlayMedia(command, remoteCommandType);
                    }
                    else if (path.Contains(Stop))
                    {
                        MainViewModel.Instance.NowPlaying.StopTrackCommand.Execute(null);
                    }
                    else if (path.Contains(Pause) || path.Contains(Play))
                    {
                        // Play and Pause both map to the same toggle command, so the result
                        // depends on the current state, not on which path was sent.
                        MainViewModel.Instance.NowPlaying.PlayPauseCommand.Execute(null);
                    }
                    else if (path.Contains(SkipNext))
                    {
                        MainViewModel.Instance.NowPlaying.NextTrackCommand.Execute(null);
                    }
                    else if (path.Contains(SkipPrevious))
                    {
                        MainViewModel.Instance.NowPlaying.PreviousTrackCommand.Execute(null);
                    }
                    else if (path.Contains(RefreshPlayQueue))
                    {
                        string playQueueId = command.Get("queryPlayQueueID");
                        PlayQueueHelper.RefreshAudioQueue(playQueueId);
                    }
                    else if (path.Contains(SkipTo))
                    {
                        string trackKey = command.Get("queryKey");
                        // Jumps to the track identified by queryKey in the current music queue.
                        MainViewModel.Instance.NowPlaying.SkipToTrack(trackKey);
                    }
                    else if (path.Contains(SetParameters))
                    {
                        // We don't support setting pleyex > 1 because the UI is not able to render it
                        if ((command.Get("queryShuffle") == "1") != MainViewModel.Instance.NowPlaying.IsShuffled && (command.Get("queryShuffle") == "1" || command.Get("queryShuffle") == "0"))
                        {
                            // Shuffle is toggled only when the requested value is "1" or "0" and
                            // differs from the current state. For example, "1" while unshuffled
                            // toggles it on. Any other value is ignored.
                            MainViewModel.Instance.NowPlaying.ToggleShuffle();
                        }
                        // Repeat values map as 0 to off, 1 to repeat once, and 2 to repeat on.
                        // Other values leave the looping state unchanged.
                        if (command.Get("queryRepeat") == "0")
                        {
                            MainViewModel.Instance.NowPlaying.CurrentLoopingState = NowPlaying.LoopStates.LS_RepeatOff;
                        }
                        else if (command.Get("queryRepeat") == "1")
                        {
                            MainViewModel.Instance.NowPlaying.CurrentLoopingState = NowPlaying.LoopStates.LS_RepeatOnce;
                        }
                        else if (command.Get("queryRepeat") == "2")
                        {
                            MainViewModel.Instance.NowPlaying.CurrentLoopingState = NowPlaying.LoopStates.LS_RepeatON;
                        }
                    }
                }
                else if (remoteCommandType == RemoteCommandType.photo)
                {
                    // Photo play requests are only acted on when the container key names a play
                    // queue. That check happens inside OnPlayMedia.
                    if (path.Contains(PlayMedia))
                    {
                        try
                        {
                            OnPlayMedia(command, remoteCommandType);
                        }
                        catch
                        {
                        }
                    }
                    else if (path.Contains(RefreshPlayQueue))
                    {
                        string playQueueId = command.Get("queryPlayQueueID");
                        PlayQueueHelper.RefreshPhotoQueue(playQueueId);
                    }
                    else
                    {
                        // Every other photo command goes to the registered action with a zero
                        // argument.
                        if (RemoteCommandAction != null)
                        {
                            RemoteCommandAction(path, 0);
                        }
                    }
                }

                // Acknowledgement for all non-navigation commands, including ignored ones. It is
                // reached only when nothing above threw past its own catch.
                RespondToCommand(command);
            }
            catch
            {

            }
        }

        // SIMPLE ONLY REMOTE NAVIGATION COMMANDS
        private void ProcessNavigationCommand(PlexItem command)
        {
            // Handles focus movement, select, back, home, the music page, and opening an item's
            // details. Each early return below skips the acknowledgement at the end.
            string path = command.Get("path");

            if (path.Contains(MirrorDetails))
            {
                // Mirroring needs a current server with a client. Without one, the command is only
                // acknowledged.
                if (MainViewModel.Instance.Account.CurrentServer != null && MainViewModel.Instance.Account.CurrentServer.Client != null)
                {
                    string pKey = command.Get("queryKey");

                    // LastCommand is already the command before this one, because ProcessCommand
                    // shifted it first. A repeat mirror of the same key is dropped without a
                    // response.
                    if (LastCommand != null)
                    {
                        string lastKey = LastCommand.Get("queryKey");
                        string lastPath = LastCommand.Get("path");

                        // make sure is a different item and the command is to MirrorDetails
                        if (lastPath == path && path.Contains(MirrorDetails) && lastKey == pKey)
                        {
                            return;
                        }
                    }

                    if (pKey.EndsWith("/Children", StringComparison.OrdinalIgnoreCase))
                    {
                        // Removes the 9-character "/Children" suffix. For example,
                        // "/library/metadata/12/Children" becomes "/library/metadata/12", so
                        // details open for the item itself.
                        pKey = pKey.Substring(0, pKey.Length - 9);
                    }

                    // If the page on screen already shows the requested item, nothing is opened.
                    // These checks compare against the raw queryKey, before the suffix was
                    // removed.
                    if (MainViewModel.Instance.Content is MovieDetailPageContent)
                    {
                        var currentMovieDetailPage = MainViewModel.Instance.Content as MovieDetailPageContent;
                        if (currentMovieDetailPage.Item.Get("key") == command.Get("queryKey"))
                        {
                            return;
                        }
                    }
                    else if (MainViewModel.Instance.Content is EpisodeDetailPageContent)
                    {
                        var currentEpisodeDetailPage = MainViewModel.Instance.Content as EpisodeDetailPageContent;
                        if (currentEpisodeDetailPage.Item.Get("key") == command.Get("queryKey"))
                        {
                            return;
                        }
                    }
                    else if (MainViewModel.Instance.Content is DynamicHubPageContent)
                    {
                        var currenetDynamicHubPage = MainViewModel.Instance.Content as DynamicHubPageContent;

                        // THEMES
                        if (currenetDynamicHubPage.Item != null && currenetDynamicHubPage.Item.Get("key") == command.Get("queryKey"))
                        {
                            return;
                        }
                    }

                    // Looks up the item on the commanding server, wraps its first child in a tile
                    // marked as coming from the remote together with that client, and runs the
                    // tile's action as if it had been selected. The request is asynchronous, so
                    // the acknowledgement below goes out before the page opens.
                    var client = GetClientFromCommand(command);
                    if (client != null)
                    {
                        var detailKeyPath = client.MakeAbsoluteUrl(pKey);
                        client.GetContainerAsync(detailKeyPath, delegate (IRequestBase request, ValralioMediaServerResult result)
                        {
                            if (result.IsSuccessful && result.Container != null && result.Container.Children != null && result.Container.Children.Count > 0)
                            {
                                var plexItemTileContent = new PlexItemTileContent(result.Container.Children[0]) { IsFromRemote = true, RemoteCommandClient = client };
                                plexItemTileContent.ActionCommand.Execute(null);
                            }
                        }
                        , true, false);
                    }
                }
            }
            else if (path.Contains(MoveRight))
            {
                // Each arrow command moves focus one step in its direction using the cascade in
                // MoveFocus.
                MoveFocus(FocusDirection.Right);
            }
            else if (path.Contains(MoveLeft))
            {
                MoveFocus(FocusDirection.Left);
            }
            else if (path.Contains(MoveDown))
            {
                MoveFocus(FocusDirection.Down);
            }
            else if (path.Contains(MoveUp))
            {
                MoveFocus(FocusDirection.Up);
            }
            else if (path.Contains(Select))
            {
                // Select activates whatever has focus through automation peers, inside
                // ExecuteIfSafe. For a RuneTile, the first child peer that implements
                // IInvokeProvider is invoked. For a Button, its ButtonAutomationPeer is invoked.
                // Any other focused type is ignored.
                FrameworkElement focused = (FrameworkElement)FocusManager.GetFocusedElement();
                if (focused != null)
                {
                    ControllerSafeExecutionContext.ExecuteIfSafe(delegate
                    {
                        // trigger invoke
                        if (focused is RuneTile)
                        {
                            FrameworkElementAutomationPeer peer = new FrameworkElementAutomationPeer(focused);

                            List<AutomationPeer> children = peer.GetChildren();
                            if (children != null && children.Count > 0)
                            {
                                var invokeProvider = (IInvokeProvider)children.FirstOrDefault(c => c is IInvokeProvider);
                                if (invokeProvider != null)
                                {
                                    invokeProvider.Invoke();
                                }
                            }
                        }
                        else if (focused is Button)
                        {
                            ButtonAutomationPeer peer = new ButtonAutomationPeer((Button)focused);

                            IInvokeProvider invokeProvider = peer as IInvokeProvider;
                            invokeProvider.Invoke();
                        }
                    });
                }
            }
            else if (path.Contains(GoBack))
            {
                // Back is ignored while a navigation is in progress. On the home page it exits the
                // app when BackButtonExits is set, and otherwise goes back.
                if (!MainViewModel.Instance.IsNavigationInProgress)
                {
                    if (MainViewModel.Instance.Content != null && MainViewModel.Instance.Content is HomePageContent)
                    {
                        if (MainViewModel.Instance.BackButtonExits == true)
                        {
                            MainViewModel.Instance.ExitCommand.Execute(null);
                        }
                        else
                        {
                            MainViewModel.Instance.GoBack();
                        }
                    }
                    else
                    {
                        MainViewModel.Instance.GoBack();
                    }
                }
            }
            else if (path.Contains(GoHome))
            {
                if (!MainViewModel.Instance.IsNavigationInProgress)
                {
                    // Home is also ignored while a navigation is already in progress.
                    MainViewModel.Instance.GoHome();
                }
            }
            else if (path.Contains(Music))
            {
                // The now-playing page opens only when something is playing.
                if (MainViewModel.Instance.NowPlaying.HasNowPlayingItem)
                {
                    MainViewModel.Instance.NavigateToNowPlayingPage(false);
                }
            }

            // Sent for every navigation command that reaches the end, including unrecognised paths
            // and mirror requests whose client could not be built.
            RespondToCommand(command);
        }

        /// <summary>
        /// Moves focus by trying each strategy in turn and stopping at the first that reports a
        /// move. The order is: the controls of a parent Grid marked as a focus target; a parent
        /// Hub's sections; within a Rune, its RuneInputContainer controls and then the rune's focus
        /// scope; a pivot header's siblings; and finally the element's own focus scope or the
        /// nearest ancestor's.
        /// </summary>
        private void MoveFocus(FocusDirection direction)
        {
            FrameworkElement focused = (FrameworkElement)FocusManager.GetFocusedElement();
            if (focused != null)
            {
                bool moved = false;

                Grid container = focused.GetParent<Grid>();
                // Only the grid's direct children that are Controls are candidates. Other UI
                // elements in the grid are skipped.
                if (container != null && GridFocusHelper.GetIsFocusTarget(container) && ((Panel)container).Children.Count > 0)
                {
                    List<Control> cont = new List<Control>();
                    foreach (UIElement child in ((Panel)container).Children)
                    {
                        if (child is Control)
                        {
                            cont.Add((Control)child);
                        }
                    }

                    if (cont.Count > 0)
                    {
                        moved = GamePadFocusHelper.MoveFocusWithinControls(container, cont, direction);
                    }
                }

                if (!moved)
                {
                    // Move focus within hub if possible
                    Hub hub = focused.GetParent<Hub>();
                    if (hub != null)
                    {
                        moved = hub.MoveFocusSection(direction);
                    }
                }

                if (moved == false)
                {
                    // Move focus within rune if possible
                    Rune rune = focused.GetParent<Rune>();
                    if (rune != null)
                    {
                        var container1 = focused.GetAncestorWithName<Grid>("RuneInputContainer");

                        if (container1 != null)
                        {
                            // Only focusable controls under the named input grid are candidates
                            // for the in-rune move.
                            List<Control> runeControls = container1.FindChildren<Control>(d => d.IsFocusable());
                            if (runeControls.Count > 0)
                            {
                                moved = GamePadFocusHelper.MoveFocusWithinControls(container1, runeControls, direction);
                            }
                        }

                        if (moved == false)
                        {
                            // If the input grid is missing or no move happened, focus moves within
                            // the rune's focus scope instead.
                            string focusScope = GamePadFocusHelper.GetFocusScope(rune);
                            if (focusScope != null)
                            {
                                GamePadFocusHelper helper = GamePadFocusHelper.GetFocusHelper(focusScope);
                                moved = GamePadFocusHelper.MoveFocus(helper.ScopeRoot, direction);
                            }
                        }
                    }
                }

                if (moved == false && focused is PivotHeaderItem)
                {
                    var pivot = focused.GetParent<PivotHeadersControl>();
                    if (pivot != null)
                    {
                        // Moves between the focusable header items of the same pivot header
                        // control.
                        List<Control> choices = pivot.FindChildren<Control>(d => d.IsFocusable());
                        if (choices.Count > 0)
                        {
                            moved = GamePadFocusHelper.MoveFocusWithinControls(pivot, choices, direction);
                        }
                    }
                }

                if (moved == false)
                {
                    // Move focus within app choices if possible
                    string focusScope = GamePadFocusHelper.GetFocusScope(focused);
                    if (focusScope == null)
                    {
                        // When the focused element has no scope of its own, the nearest ancestor
                        // with a non-empty scope supplies it. If none does, the scope depends on
                        // whether a dialog is showing.
                        DependencyObject root = focused.GetParent<DependencyObject>((d) => !string.IsNullOrEmpty(GamePadFocusHelper.GetFocusScope(d)));
                        if (root != null)
                        {
                            focusScope = GamePadFocusHelper.GetFocusScope(root);
                        }
                    }

                    if (focusScope == null)
                    {
                        // All else fails, select "the main app focus scope" as a default
                        focusScope = (MainViewModel.Instance.DialogContent == null) ? "AppFocusScope" : "DialogFocusScope";
                    }


                    if (focusScope != null)
                    {
                        GamePadFocusHelper helper = GamePadFocusHelper.GetFocusHelper(focusScope);
                        moved = GamePadFocusHelper.MoveFocus(helper.ScopeRoot, direction);
                    }
                }
            }
        }

        /// <summary>
        /// Starts playback that a controller requested. The command's token is kept for later
        /// timelines, and the shared queue client is pointed at the commanding server before any
        /// queue loads.
        /// </summary>
        private void OnPlayMedia(PlexItem playMediaCommand, RemoteCommandType remoteCommandType)
        {
            string queryContainerKey = playMediaCommand.Get("queryContainerKey");
            string queryKey = playMediaCommand.Get("queryKey");
            // Stored even when no client can be built, and sent as the token in every later
            // timeline.
            _playMediaToken = playMediaCommand.Get("queryToken");

            if (remoteCommandType == RemoteCommandType.video)
            {
                VideoMetaData videoMetaData = null;
                Double offset;

                // queryOffset is in milliseconds. For example, "90000" gives a 90-second
                // LastPosition. If it is missing or not a number, no metadata is passed.
                if (Double.TryParse(playMediaCommand.Get("queryOffset"), out offset))
                {
                    TimeSpan time = TimeSpan.FromMilliseconds(offset);
                    videoMetaData = new VideoMetaData() { LastPosition = time };
                }
                
                var client = GetClientFromCommand(playMediaCommand);
                if (client != null)
                {
                    // A shared static, so later queue operations also go to this server.
                    PlayQueueHelper.playQueueClient = client;

                    // When queryContainerKey is empty, it is possible to be a Plex channel Item, 
                    // query the server first, if the query success then it's a Plex channel item
                    if (String.IsNullOrEmpty(queryContainerKey))
                    {
                        // With no container key, the item is fetched by queryKey and played only
                        // if its first child is a channel item. Otherwise nothing plays.
                        var resourceKeyPath = client.MakeAbsoluteUrl(queryKey);
                        client.GetContainerAsync(resourceKeyPath, delegate (IRequestBase request, ValralioMediaServerResult result)
                        {
                            if (result.IsSuccessful && result.Container != null && result.Container.Children != null && result.Container.Children.Count > 0 && result.Container.Children[0].IsChannelItem == true)
                            {
                                // It is a channel item
                                PlayQueueHelper.SetChannelVideosFromUrl(result.Container.Children[0], videoMetaData);
                            }
                        }
                        , true, false);
                    }
                    else
                    {
                        PlayQueueHelper.SetVideosFromUrl(client, queryContainerKey, videoMetaData, queryKey);
                    }
                }
            }
            else if (remoteCommandType == RemoteCommandType.music)
            {
                var client = GetClientFromCommand(playMediaCommand);

                if (client != null)
                {
                    PlayQueueHelper.playQueueClient = client;

                    // A container key containing "playQueues" loads that queue directly. Any other
                    // key fetches queryKey and starts channel audio from the first child.
                    if (queryContainerKey.Contains("playQueues"))
                    {
                        PlayQueueHelper.SetAudioFromUrl(client, queryContainerKey, queryKey);
                    }
                    else
                    {
                        var resourceKeyPath = client.MakeAbsoluteUrl(queryKey);
                        client.GetContainerAsync(resourceKeyPath, delegate (IRequestBase request, ValralioMediaServerResult result)
                        {
                            if (result.IsSuccessful && result.Container != null && result.Container.Children != null && result.Container.Children.Count > 0 )
                            {
                                PlayQueueHelper.SetChannelAudiosFromUrl(client, result.Container.Children[0]);
                            }
                        }
                        , true, false);
                    }
                }
            }
            else if (remoteCommandType == RemoteCommandType.photo)
            {
                // Photos play only from a play queue. Any other container key leaves the request
                // without effect.
                if (queryContainerKey.Contains("playQueues"))
                {
                    var client = GetClientFromCommand(playMediaCommand);

                    if (client != null)
                    {
                        PlayQueueHelper.playQueueClient = client;
                        PlayQueueHelper.SetPhotosFromUrl(client, queryContainerKey, queryKey);
                    }
                }
            }
        }

        /// <summary>
        /// Acknowledges a command to the local proxy with its commandID and the controller's
        /// clientIdentifier. When no local server qualifies, no acknowledgement is sent. The result
        /// is ignored.
        /// </summary>
        private void RespondToCommand(PlexItem command)
        {
            var commandID = command.Get("commandID");

            var localClient = GetLocalProxyClient();
            if (localClient != null)
            {
                localClient.SendRemoteCommandResponse(
                  "/player/proxy/response",
                  commandID,
                  command.Get("clientIdentifier")
                  ,delegate (IRequestBase req ,EmptyWebResult res)
                  {
                      if (res.IsSuccessful)
                      {
                          return;
                      }
                  }
               );
            }
        }

        /// <summary>
        /// Token from the last play-media command, repeated in each timeline.
        /// </summary>
        string _playMediaToken;
        /// <summary>
        /// Reports video state. Slot 0 carries a stopped music placeholder, slot 1 a stopped photo
        /// placeholder, and slot 2 the live video entry. The container is serialized to XML and
        /// posted to the local proxy, tagged with the current command's ID when there is one. Any
        /// exception is swallowed.
        /// </summary>
        public void SendVideoTimeline(PlexClient itemClient, string address, string ratingKey, string key, string state, string time, string duration, string session, string guid, string audioStreamID, string subtitleStreamID)
        {
            try
            {
                // The location is fullScreenVideo only while the video player page is the current
                // content.
                bool isFullScreenMode = (MainViewModel.Instance.Content is PlexVideoPlayerContent);

                MediaContainer sendMediaContainer = new MediaContainer()
                {
                    location = (isFullScreenMode == true) ? "fullScreenVideo" : "",
                    Timeline = new MediaContainerTimeline[3]
                };

                // Taken from the newest command. When no command has arrived yet, the ID is left
                // off the path.
                string commandID = null;
                if (CurrentCommand != null)
                {
                    commandID = CurrentCommand.Get("commandID");
                }

                // Set the media to off by default because we don't have info regarding this. We can request a video timeline from PMS
                sendMediaContainer.Timeline[0] = new MediaContainerTimeline
                {
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    type = "music",
                    state = "stopped",
                    controllable = "playPause,stop,skipPrevious,skipNext",
                    seekRange = "0-0"
                };

                // Set the media to off by default because we don't have info regarding this. We can request a video timeline from PMS
                sendMediaContainer.Timeline[1] = new MediaContainerTimeline
                {
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    type = "photo",
                    state = "stopped",
                    controllable = "skipPrevious,skipNext,stop",
                    seekRange = "0-0"
                };

                // Send the current video playback state
                MediaContainerTimeline videoTimeline = new MediaContainerTimeline
                {
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    type = "video",
                    state = state,
                    ratingKey = ratingKey,
                    key = key,
                    time = time,
                    protocol = "http",
                    duration = duration,
                    controllable = "playPause,stop,audioStream,subtitleStream,seekTo,skipPrevious,skipNext",
                    seekRange = String.Format("0-{0}", duration),
                    playQueueID = MainViewModel.Instance.VideoPlayQueueId,
                    playQueueItemID = MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem.Get("playQueueItemID"),
                    mute = "0",
                    guid = guid,
                    audioStreamID = audioStreamID,
                    subtitleStreamID = subtitleStreamID,
                    playQueueVersion = MainViewModel.Instance.VideoPlayQueueVersion,
                    token = _playMediaToken
                };

                // The item's own client is preferred. The current command's server is the fallback
                // while the item's connection is still unknown.
                PlexClient client = itemClient;

                // The info for the playing resource may not be available just yet, because we
                // need to reach out to the server for info about the transcode (if this is one).
                if (client == null && CurrentCommand != null)
                {
                    client = GetClientFromCommand(CurrentCommand);
                }

                if (client != null)
                {
                    // The real scheme replaces the "http" default set above, and address and port
                    // are filled in only when a client was found.
                    videoTimeline.address = client.Connection.Address.Host;
                    videoTimeline.port = client.Connection.Address.Port.ToString();
                    videoTimeline.protocol = client.Connection.Address.Scheme;
                }

                // A play queue ID wins. For example, "123" gives "/playQueues/123". Otherwise the
                // container key comes from the current command.
                string containerKey = null;
                if (!String.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId))
                {
                    containerKey = "/playQueues/" + MainViewModel.Instance.VideoPlayQueueId;
                }

                // if the playQueueId is empty
                if (String.IsNullOrEmpty(containerKey))
                {
                    // use the containerKey instead
                    containerKey = CurrentCommand.Get("queryContainerKey");
                }

                videoTimeline.containerKey = containerKey;
                sendMediaContainer.Timeline[2] = videoTimeline;

                // An empty prefix with an empty namespace stops XmlSerializer from adding the
                // default xsi and xsd namespace declarations to the root element.
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, string.Empty);
                // Use the subclass of StringWriter to fix the issue of missing encoding tag
                var xmlSerializer = new XmlSerializer(typeof(MediaContainer));
                var stringWriter = new StringWriterUtf8();
                var xmlWriter = XmlWriter.Create(stringWriter);
                xmlSerializer.Serialize(xmlWriter, sendMediaContainer, namespaces);

                var mediaXML = stringWriter.ToString();

                xmlWriter.Close();
                // For video, only the commandID is appended, with no cache-busting value.
                var path = "player/proxy/timeline";

                // we need a command id
                if (commandID != null)
                {
                    path += String.Format("?commandID={0}", commandID);
                }

                // only use the actual CurrentCommand clientIdentifier 
                var clientIdentifier = CurrentCommand != null ? CurrentCommand.Get("clientIdentifier") : PlexDefaultHttpHeaders.XPlexClientIdentifier;

                // The timeline is dropped when no local proxy server qualifies. The response is
                // ignored either way.
                PlexClient proxyClient = GetLocalProxyClient();
                if (proxyClient != null)
                {
                    proxyClient.SendRemoteProxyTimelineRequest(path, mediaXML, clientIdentifier,
                            delegate (IRequestBase req, EmptyWebResult res)
                            {
                                var statusOK = res.IsSuccessful;
                            }
                           );
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Used by the audio and photo timelines. It tries the item's own client first, then falls
        /// back to the server named in the current command.
        /// </summary>
        private PlexClient GetClientFromPlayingItem(PlexItem item)
        {
            var client = PlexClient.FromItem(item);
            if (client == null && CurrentCommand != null)
            {
                client = GetClientFromCommand(CurrentCommand);
            }

            return client;
        }

        /// <summary>
        /// Reports music state. Slot 0 carries a stopped video placeholder, slot 1 the live music
        /// entry, and slot 2 a stopped photo placeholder. Shuffle is "1" or "0", and repeat is "1"
        /// for once, "2" for on, and "0" otherwise, with both "0" when no NowPlaying exists. Any
        /// exception is swallowed.
        /// </summary>
        public void SendAudioTimeline(PlexItem track, string playQueueID, string playQueueVersion, string state, string position, string audioStreamID, string subtitleStreamID)
        {
            try
            {
                string ratingKey = track.Get("ratingKey");
                string key = track.Get("key");
                string playQueueItemID = track.Get("playQueueItemID");
                var container = track.Get("containerKey");
                // Whole milliseconds, with the fraction dropped. For example, a 3:25.5 track gives
                // "205500", which also bounds seekRange as "0-205500".
                string duration = ((int)track.Duration.TotalMilliseconds).ToString(); ;
                var playQueueItemGuid = track.Get("guid");

                // The location is fullScreenMusic only while the music player page is the current
                // content.
                bool isFullScreenMode = (MainViewModel.Instance.Content is MusicPlayerPageContent);

                MediaContainer sendMediaContainer = new MediaContainer()
                {
                    location = (isFullScreenMode == true) ? "fullScreenMusic" : "",
                    Timeline = new MediaContainerTimeline[3]
                };

                string commandID = null;
                if (CurrentCommand != null)
                {
                    commandID = CurrentCommand.Get("commandID");
                }

                // The container key falls back first to the track's parentKey. A non-empty
                // playQueueID then overrides both. For example, "17" gives "/playQueues/17".
                if (String.IsNullOrEmpty(container))
                {
                    container = track.Get("parentKey");
                }

                // If empty playQueueID the container key should be used
                if (!string.IsNullOrEmpty(playQueueID))
                {
                    container = "/playQueues/" + playQueueID;
                }

                // Set the media to off by default because we don't have info regarding this. We can request a video timeline from PMS
                sendMediaContainer.Timeline[0] = new MediaContainerTimeline
                {
                    seekRange = "0-0",
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    type = "video",
                    state = "stopped",
                    controllable = "playPause,stop,audioStream,subtitleStream,seekTo,skipPrevious,skipNext",
                };

                // Set the media to off by default because we don't have info regarding this. We can request a video timeline from PMS
                sendMediaContainer.Timeline[2] = new MediaContainerTimeline
                {
                    seekRange = "0-0",
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    type = "photo",
                    state = "stopped",
                    controllable = "skipPrevious,skipNext,stop"
                };

                // Send the current music playback state
                MediaContainerTimeline videoTimeline = new MediaContainerTimeline
                {
                    type = "music",
                    playQueueItemID = playQueueItemID,
                    playQueueID = playQueueID,
                    containerKey = container,
                    state = state,
                    ratingKey = ratingKey,
                    key = key,
                    time = position,
                    duration = duration,
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    controllable = "playPause,stop,shuffle,repeat,skipPrevious,skipNext",
                    protocol = "http",
                    seekRange = String.Format("0-{0}", duration),
                    guid = playQueueItemGuid,
                    audioStreamID = audioStreamID,
                    subtitleStreamID = subtitleStreamID,
                    mute = "0",
                    shuffle = (MainViewModel.Instance.NowPlaying == null ? "0" : (MainViewModel.Instance.NowPlaying.IsShuffled ? "1" : "0")),
                    repeat = (MainViewModel.Instance.NowPlaying == null ? "0" : (MainViewModel.Instance.NowPlaying.IsRepeatOnce ? "1" : (MainViewModel.Instance.NowPlaying.IsRepeatON ? "2" : "0"))),
                    volume = "100",
                    token = _playMediaToken
                };

                // Address, port and scheme come from the track's server, or from the current
                // command's server as a fallback.
                var itemClient = GetClientFromPlayingItem(track);
                if (itemClient != null)
                {
                    videoTimeline.address = itemClient.Connection.Address.Host;
                    videoTimeline.port = itemClient.Connection.Address.Port.ToString();
                    videoTimeline.protocol = itemClient.Connection.Address.Scheme;
                }
                // Set after construction from the caller's value, unlike the video timeline, which
                // reads its version from the view model.
                videoTimeline.playQueueVersion = playQueueVersion;
                sendMediaContainer.Timeline[1] = videoTimeline;

                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, string.Empty);
                // Use the subclass of StringWriter to fix the issue of missing encoding tag
                var xmlSerializer = new XmlSerializer(typeof(MediaContainer));
                var stringWriter = new StringWriterUtf8();
                var xmlWriter = XmlWriter.Create(stringWriter);
                xmlSerializer.Serialize(xmlWriter, sendMediaContainer, namespaces);

                var mediaXML = stringWriter.ToString();

                xmlWriter.Close();
                var path = "player/proxy/timeline";

                // we need a command id
                if (commandID != null)
                {
                    // Adds a random cache-busting value next to the commandID. Without a
                    // commandID, the bare path is used.
                    path += String.Format("?commandID={0}&X-Plex-No-Cache={1}", commandID, Guid.NewGuid().ToString("N"));
                }

                PlexClient proxyClient = GetLocalProxyClient();
                if (proxyClient != null)
                {
                    // The controller's identifier from the current command is used when one
                    // exists. Otherwise this device's own identifier is sent.
                    var clientIdentifier = CurrentCommand != null ? CurrentCommand.Get("clientIdentifier") : PlexDefaultHttpHeaders.XPlexClientIdentifier;

                    proxyClient.SendRemoteProxyTimelineRequest(path, mediaXML, clientIdentifier,
                    delegate (IRequestBase req, EmptyWebResult res)
                    {
                        var statusOK = res.IsSuccessful;
                    }
                    );
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Reports photo state. Slot 0 carries a stopped video placeholder, slot 1 the live photo
        /// entry, and slot 2 a stopped music placeholder. The callback runs after the post
        /// completes, at once when no item client exists, or after an exception. It is not run when
        /// an item client exists but no local proxy qualifies.
        /// </summary>
        public void SendPhotoTimeline(PlexItem photoItem, string state, Action callback = null)
        {
            try
            {
                string ratingKey = photoItem.Get("ratingKey");
                string key = photoItem.Get("key");
                string photoGuid = photoItem.Get("guid");

                string container = null;
                // A photo play queue ID gives a "/playQueues/{id}" key. Otherwise the current
                // command's container key is used.
                if (!string.IsNullOrEmpty(MainViewModel.Instance.PhotoPlayQueueId))
                {
                    container = "/playQueues/" + MainViewModel.Instance.PhotoPlayQueueId;
                }

                // if container is empty
                if (String.IsNullOrEmpty(container))
                {
                    container = CurrentCommand.Get("queryContainerKey");
                }

                // Photo timelines always report the full-screen photo location.
                MediaContainer sendMediaContainer = new MediaContainer
                {
                    location = "fullScreenPhoto",
                    Timeline = new MediaContainerTimeline[3]
                };

                string commandID = null;
                if (CurrentCommand != null)
                {
                    commandID = CurrentCommand.Get("commandID");
                }

                sendMediaContainer.Timeline[0] = new MediaContainerTimeline
                {
                    seekRange = "0-0",
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    type = "video",
                    state = "stopped",
                    controllable = "playPause,stop,audioStream,subtitleStream,seekTo,skipPrevious,skipNext",
                };

                // Set the media to off by default because we don't have info regarding this. We can request a video timeline from PMS
                sendMediaContainer.Timeline[2] = new MediaContainerTimeline
                {
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    type = "music",
                    state = "stopped",
                    controllable = "playPause,stop,skipPrevious,skipNext",
                    seekRange = "0-0"
                };

                // Send the current photo playback state
                MediaContainerTimeline videoTimeline = new MediaContainerTimeline
                {
                    type = "photo",
                    playQueueID = MainViewModel.Instance.PhotoPlayQueueId,
                    playQueueItemID = MainViewModel.Instance.NowPlayingPhoto.NowPlayingMediaItem.Get("playQueueItemID"),
                    containerKey = container,
                    state = state,
                    ratingKey = ratingKey,
                    key = key,
                    machineIdentifier = (MainViewModel.Instance.RemoteMachineId != null ? MainViewModel.Instance.RemoteMachineId : ""),
                    controllable = "skipPrevious,skipNext,playPause,stop",
                    protocol = "http",
                    guid = photoGuid,
                    playQueueVersion = MainViewModel.Instance.PhotoPlayQueueVersion,
                    token = _playMediaToken,
                    url = "null"
                };
                // Address, port and scheme are filled in only when a client for the photo's server
                // exists.
                var itemClient = GetClientFromPlayingItem(photoItem);
                if (itemClient != null)
                {
                    videoTimeline.address = itemClient.Connection.Address.Host;
                    videoTimeline.port = itemClient.Connection.Address.Port.ToString();
                    videoTimeline.protocol = itemClient.Connection.Address.Scheme;
                }

                sendMediaContainer.Timeline[1] = videoTimeline;

                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, string.Empty); // Use the subclass of StringWriter to fix the issue of missing encoding tag
                var xmlSerializer = new XmlSerializer(typeof(MediaContainer));
                var stringWriter = new StringWriterUtf8();
                var xmlWriter = XmlWriter.Create(stringWriter);
                xmlSerializer.Serialize(xmlWriter, sendMediaContainer, namespaces);

                var mediaXML = stringWriter.ToString();

                xmlWriter.Close();
                // With a commandID, the path also gains a random cache-busting value.
                var path = "player/proxy/timeline";

                // we need a command id
                if (commandID != null)
                {
                    path += String.Format("?commandID={0}&X-Plex-No-Cache={1}", commandID, Guid.NewGuid().ToString("N"));
                }

                // Unlike the video and music senders, the post happens only when the photo's
                // server client is known.
                if (itemClient != null)
                {
                    var clientIdentifier = (CurrentCommand != null) ? CurrentCommand.Get("clientIdentifier") : PlexDefaultHttpHeaders.XPlexClientIdentifier;

                    PlexClient proxyClient = GetLocalProxyClient();
                    if (proxyClient != null)
                    {
                        proxyClient.SendRemoteProxyTimelineRequest(path, mediaXML, clientIdentifier,
                           delegate (IRequestBase req, EmptyWebResult res)
                           {
                               var statusOK = res.IsSuccessful;

                               if (callback != null)
                               {
                                   // Runs from the response callback whether or not the post
                                   // succeeded.
                                   callback();
                               }
                           }
                          );
                    }
                }
                else
                {
                    if (callback != null)
                    {
                        callback();
                    }
                }
            }
            catch (Exception)
            {
                // Failures anywhere above still call back, so a caller waiting on the callback is
                // not left hanging when serialization or a lookup throws.
                if (callback != null)
                {
                    callback();
                }
            }
        }
    }
}
