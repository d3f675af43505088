/*
 * Decides where a media part is played from and reports the result through a callback as a URI and
 * PlexClient, or (null, null) when it cannot be played. A part marked for direct play, and not
 * locally synced, gets its direct-play URL on its own server. Any other part needs a transcoder.
 * The item's own server is used when its connection is not Local. For a Local connection, the
 * server manager picks a server. Connections may be tested or resolved first, so the callback can
 * run later on that asynchronous path.
 */
using System;
using BraviNor;

namespace Valralio
{
    public class PartPlaybackQuality
    {
        public PartDecision Decision { get; set; }

        public bool Play { get; set; }

        public MediaSettings Settings { get; set; }

        public bool SkipSubtitles { get; set; }

        public string Session { get; set; }

        // Resolves the media URI and PMS to play.
        // null, null means media is not playable.
        public void GetMediaSource(TimeSpan offset, Action<Uri, PlexClient> callback)
        {
            // When Play is false no server lookup happens, and the callback gets (null, null) at
            // once.
            if (!Play)
            {
                callback(null, null);
                return;
            }

            ValralioPart part = Decision.Part;
            // The item sits two levels above the part; its client serves direct play and is the
            // host compared against the transcoder for relay.
            PlexItem item = part.Parent.Parent;
            PlexClient partClient = PlexClient.FromItem(item);

            // We send the user directly to the server if the video can sustain it via direct play. Otherwise, we look for a transcoder.
            if (Decision.DirectPlay && !item.IsLocallySyncedItem())
            {
                callback(part.DirectPlayUrl, partClient);
                return;
            }

            GetClientForTranscode(part, (transcodeClient) =>
            {
                if (transcodeClient == null)
                {
                    callback(null, null);
                    return;
                }

                // relay is true when the transcoding host differs from the host that holds the
                // part, e.g. an item on host A transcoded by host B; the address builders receive
                // this flag.
                bool relay = transcodeClient.Connection.Address.Host != partClient.Connection.Address.Host;

                string transcodeAddress;
                // Non-video parts use the music address, which takes no offset or subtitle
                // setting.
                if (part.IsVideo)
                {
                    transcodeAddress = part.GetVideoTranscodeAddress(Session, offset, Settings, relay, SkipSubtitles);
                }
                else
                {
                    transcodeAddress = part.GetMusicTranscodeAddress(Session, Settings, relay);
                }

                // The transcode address is relative, so it is made absolute against the
                // transcoding client, which is also passed back.
                callback(new Uri(transcodeClient.MakeAbsoluteUrl(transcodeAddress)), transcodeClient);
            });
        }

        /// <summary>
        /// Calls back once with a client that can transcode this part, or with null; it may do so
        /// synchronously or after a connection test or resolve.
        /// </summary>
        private void GetClientForTranscode(ValralioPart part, Action<PlexClient> callback)
        {
            // Every part that is not music requires the video transcoder capability.
            ConnectionCapabilities transcoderCap = part.IsMusic
                ? ConnectionCapabilities.AudioTranscoder
                : ConnectionCapabilities.VideoTranscoder;

            // First, see if we can get the PlexClient handling the media.
            PlexClient itemClient = PlexClient.FromItem(part.Parent.Parent);
            ValralioConnection itemConnection = itemClient.Connection;

            // A non-Local item connection is used only when that same server can transcode; this
            // branch never falls back to another server.
            if (itemConnection.Type != ValralioConnectionType.Local)
            {
                // An untested connection is tested first, and the capability check uses the tested
                // connection handed to the callback.
                if (itemConnection.State.IsUntested())
                {
                    itemConnection.TryTestConnectionAsync(testedConnection =>
                    {
                        if (testedConnection.State.IsAvailable())
                        {
                            if (ConnectionCapabilitiesExtensions.HasFlag(testedConnection.Capabilities, transcoderCap))
                            {
                                callback(itemClient);
                            }
                            else
                            {
                                callback(null);
                            }
                        }
                        else
                        {
                            callback(null);
                        }
                    });
                }
                else if (itemConnection.State.IsAvailable())
                {
                    if (ConnectionCapabilitiesExtensions.HasFlag(itemConnection.Capabilities, transcoderCap))
                    {
                        callback(itemClient);
                    }
                    else
                    {
                        callback(null);
                    }
                }
                else
                {
                    callback(null);
                }
            }
            else
            {
                // Otherwise, pick a server chosen for transcoding.
                PlexClient serverClient = null;
                // For Local connections the server manager picks a server by the item's media
                // type; a null choice ends with callback(null).
                ValralioServer internalServer = ValralioServerManager.Current.ChooseServerForTranscode(part.Parent.Parent.MediaType);
                if (internalServer != null)
                {
                    serverClient = PlexClient.FromServer(internalServer);
                }

                if (serverClient == null)
                {
                    callback(null);
                    return;
                }

                ValralioConnection serverConnection = serverClient.Connection;
                // For an unavailable server, the result is built from the resolved device cast to
                // ValralioServer, not from serverClient; no device means null.
                if (!serverConnection.State.IsAvailable())
                {
                    ValralioDevice device = serverConnection.Device;
                    if (device != null)
                    {
                        device.ResolveConnections(false, (resolved) =>
                        {
                            if (resolved.IsAvailable)
                            {
                                if (ConnectionCapabilitiesExtensions.HasFlag(resolved.ActiveConnection.Capabilities, transcoderCap))
                                {
                                    callback(PlexClient.FromServer((ValralioServer)resolved));
                                }
                                else
                                {
                                    callback(null);
                                }
                            }
                            else
                            {
                                callback(null);
                            }
                        });
                    }
                    else
                    {
                        callback(null);
                    }

                    // This return stops the code from falling through to callback(serverClient),
                    // which would call the callback a second time.
                    return;
                }

                // An available chosen server is returned here without the capability check used in
                // the resolve path.
                callback(serverClient);
            }
        }
    }
}
