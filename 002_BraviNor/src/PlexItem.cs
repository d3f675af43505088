/*
 * Builds one media-library entry from a single XML element and answers questions about it. The
 * constructor classifies the element with GetItemType, copies its attributes into the inherited
 * attribute store, and walks its children into Media, Locations, Thumbs, NetworkConnections,
 * Extras, Related and Tags. The many flag properties then combine Type with the container's
 * "identifier" property and the client's server traits. Address, GetAddress and the Absolute
 * helpers resolve relative paths against ContainerAddress. GetDetailedItem re-fetches the item
 * asynchronously, and Normalize fills in placeholder media. Write and Read serialize part of this
 * state in the same order.
 */
using IdentityMine.Xbox.ServiceAccess;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml;
using System.Collections.Generic;




namespace BraviNor
{
    /// <summary>
    /// Attribute storage (Get, Set, Has, Delete, Tags) comes from ValralioObject, and Write and
    /// Read override its binary serialization, so the item's XML attributes and its derived flags
    /// share one store.
    /// </summary>
    public class PlexItem : ValralioObject, IBinarySerializable
    {
        /// <summary>
        /// Starts as the client that read the container. The constructor replaces it with a new
        /// PlexClient when the element describes a whole server, so it can differ from the client
        /// used to parse this item's children.
        /// </summary>
        public PlexClient Client { get; internal set; }
        /// <summary>
        /// Starts as an empty ValralioExtra and is replaced only when an "Extras" child element is
        /// read.
        /// </summary>
        public ValralioExtra Extras { get; internal set; }
        /// <summary>
        /// Gets one entry per "Related" child. Each entry is the last Directory inside that child,
        /// or an empty PlexItem when the child has none.
        /// </summary>
        public List<PlexItem> Related { get; internal set; }
        /// <summary>
        /// Address of the container the item came from. It is the base that relative "path", "key"
        /// and image values are combined with.
        /// </summary>
        public string ContainerAddress { get; internal set; }
        /// <summary>
        /// A copy built from the container's properties. The library, myplex and channel checks
        /// read "identifier" here, not from the item's own attributes.
        /// </summary>
        public PropertyContainer ContainerProperties { get; set; }
        public PlexItemType Type { get; internal set; }
        public List<PlexMedia> Media { get; internal set; }
	    /// <summary>
	    /// GetThumb falls back to the "key" of the first entry when the item has no "thumb"
	    /// attribute.
	    /// </summary>
	    public List<PlexThumb> Thumbs { get; internal set; }
        /// <summary>
        /// Set only for Hub items. The constructor returns right after creating it, so a hub's
        /// Media, Thumbs and other lists stay empty.
        /// </summary>
        public ValralioContainer HubContainer { get; internal set; }
        public List<PlexLocation> Locations { get; internal set; }
	    public List<BraviNorworkConnection> NetworkConnections { get; internal set; }
        /// <summary>
        /// Appended as query parameters by Address (and so by GetDetailedItem and AbsoluteUrl), but
        /// not by GetAddress.
        /// </summary>
        public Dictionary<string, string> AddressParameters { get; internal set; }
        /// <summary>
        /// Set to true only by Normalize when it creates placeholder media. GetDetailedItem then
        /// answers at once with this item instead of querying the server.
        /// </summary>
        public bool IsMediaSynthesized { get; private set; }
        /// <summary>
        /// Set to true on the item that GetDetailedItem fetches, and only when the request
        /// succeeds.
        /// </summary>
        public bool IsDetailedItem { get; internal set; }

        /// <summary>
        /// Expects the reader to sit on the item's start element. It consumes the element through
        /// its end tag, except for Hub items, whose contents are left to ValralioContainer. It
        /// throws PlexException for an element GetItemType cannot classify.
        /// </summary>
        internal PlexItem(PlexClient client, ValralioContainer container, XmlReader reader)
        {
            Client = client;
            ContainerAddress = container.Address;
            ContainerProperties = new PropertyContainer(container.Properties);
            Media = new List<PlexMedia>();
            Thumbs = new List<PlexThumb>();
            Locations = new List<PlexLocation>();
            NetworkConnections = new List<BraviNorworkConnection>();
            AddressParameters = new Dictionary<string, string>();
            HubContainer = null;

            Related = new List<PlexItem>();

            // Must run first, while the reader is still on the start element. IsDirectory and the
            // Hub branch both depend on it.
            Type = GetItemType(reader);
            Extras = new ValralioExtra();

            if (Type == PlexItemType.Unknown)
            {
                // Thrown before any attribute is copied, so no half-built item escapes.
                throw new PlexException("Unknown item type: {0}, {1}", reader.Name, reader["type"]);
            }

            // The directory items returned for shared servers include all the connection
            // information, which allows connecting to those servers directly.
        
            if (IsDirectory())
            {
                // The attributes are read straight off the current element, before CopyAttributes
                // and before the reader moves on. The server name may be null; only the other four
                // attributes are required below.
                string serverName = reader["serverName"];
                string address = reader["address"];
                string port = reader["port"];
                string machineIdentifier = reader["machineIdentifier"];
                string accessToken = reader["accessToken"];

                // Only the the directory items used for representing a server have these attributes.
                // Everything else should use the client we already have

                if (!string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(port) && !string.IsNullOrEmpty(machineIdentifier) && !string.IsNullOrEmpty(accessToken))
			    {
					// Parsed with the invariant culture. For example, "8080" gives 8080, while
					// "abc" or an empty-looking value that passed the check makes the constructor
					// throw.
					int portNumber = 0;
					if (!int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out portNumber))
					{
						throw new PlexException("Invalid port number: {0}", port);
					}

                    // Identifies the server by its machine identifier, with serverName kept as its
                    // display name.
                    ValralioServerInfo serverInfo = new ValralioServerInfo
                    {
                        Name = serverName,
                        Id = machineIdentifier,
                    };

                    // The connection is always typed Remote and carries the element's access
                    // token.
                    ValralioConnection conn = ValralioConnection.FromAddress(address, portNumber, ValralioConnectionType.Remote, accessToken);

                    // The right-hand Client still holds the passed-in client here, so the new
                    // client inherits its timeout. Extras, Related and Hub parsing below still use
                    // the original client parameter, not this new one.
                    Client = new PlexClient(serverInfo, conn, Client.Timeout);
			    }
            }

            // Has to happen while the reader is positioned on the start element, because
            // ReadStartElement below moves past its attributes.
            CopyAttributes(reader);

            if (Type == PlexItemType.Hub)
            {
                // A hub's children are parsed as a container addressed by the item's "key". The
                // early return skips the track remapping and the parent-attribute copies.
                HubContainer = new ValralioContainer(client, Get("key"), reader);
                return;
            }

            // Captured before ReadStartElement because the reader has moved on afterwards. An
            // empty element such as <Video/> has no end tag, so ReadEndElement must be skipped for
            // it.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement(); // Item

            if (!isEmpty)
            {
                // Each branch has to leave the reader past the child it handled. A branch that did
                // not advance would show the same start element again on the next test.
                while (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Media":
                            Media.Add(new PlexMedia(this, reader));
                            break;
                        case "Location":
                            Locations.Add(new PlexLocation(reader));
                            break;
                        case "Thumb":
                            Thumbs.Add(new PlexThumb(reader));
                            break;
                        case "Connection":
                            NetworkConnections.Add(new BraviNorworkConnection(reader));
                            break;
                        case "Extras":
                            Extras = new ValralioExtra(client, container, reader);
                            break;
                        case "Related":
                            Related.Add(AddRelated(client, container, reader));
                            break;
                        default:
                            // Any child name not listed above becomes a PlexTag in the inherited
                            // Tags list. For example, a Director or Genre child ends up there.
                            Tags.Add(new PlexTag(reader));
                            break;
                    }
                }

                reader.ReadEndElement(); // Item
            }

            // Track elements use different attribute names. These are mapped onto the generic
            // names (artist to grandparentTitle, album to parentTitle, track to title, totalTime
            // to duration), overwriting any value already present.
            if (Type == PlexItemType.TrackItem)
            {
                if (Has("artist")) Set("grandparentTitle", Get("artist"));
                if (Has("album")) Set("parentTitle", Get("album"));
                if (Has("track")) Set("title", Get("track"));
                if (Has("totalTime")) Set("duration", Get("totalTime"));
            }

            // Only fills attributes the item lacks. CopyFromParent excludes "thumb", so the third
            // call never changes anything.
            CopyFromParent(container, "grandparentTitle");
            CopyFromParent(container, "parentTitle");
            CopyFromParent(container, "thumb");
            CopyFromParent(container, "art");
        }

        /// <summary>
        /// Consumes one whole Related element and returns the item built from its last Directory
        /// child. If it has no Directory child, it returns an empty PlexItem whose lists and Client
        /// are null.
        /// </summary>
        private PlexItem AddRelated(PlexClient client, ValralioContainer container, XmlReader reader)
        {
            // The fallback result. It comes from the parameterless constructor, so Type keeps the
            // enum's default value.
            PlexItem relatedDirectory = new PlexItem();

            {
                bool isEmpty = reader.IsEmptyElement;
                // The named overload requires the current element to be "Related", otherwise
                // XmlReader throws an XmlException.
                reader.ReadStartElement("Related");

                if (!isEmpty)
                {
                    // Only Directory children are read here; any other child element is skipped.
                    while (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "Directory":
                                // Each Directory replaces the previous one, so only the last
                                // Directory in the Related element is kept.
                                relatedDirectory = new PlexItem(client, container, reader);
                                // After the nested item has read its element, the reader is moved
                                // to the next content node before the next loop test.
                                reader.MoveToContent();
                                break;
                            default:
                                // Skip moves past the entire subtree of the unrecognized child,
                                // keeping the loop in step.
                                reader.Skip();
                                break;
                        }
                    }

                    reader.ReadEndElement(); // Related
                }
            }

            return relatedDirectory;
        }

        /// <summary>
        /// Asynchronous. The callback receives either a freshly parsed PlexItem (the first child of
        /// the fetched container) or null when the request fails. Items whose media was synthesized
        /// are returned directly, with no request.
        /// </summary>
        public void GetDetailedItem(bool checkFiles, bool promptRetry, Action<PlexItem> callback)
        {
            if (IsMediaSynthesized)
            {
                // This item is already detailed and XML-based metadata is complete
                callback.Invoke(this);
                return;
            }

            // Includes any AddressParameters, so they are sent with the detail request too.
            string address = Address;

            // When library items have their media items refreshed show updates the
            // running state of the item (after all tasks have been completed for example)
            // Request item details and refresh these properties

            if (checkFiles && IsLibraryItem)
            {
                // checkFiles is honoured only for library items. The appender's query string is
                // added to the address so the server re-checks the files.
                QueryStringAppender qsa = new QueryStringAppender(address);
                qsa["checkFiles"] = "1";
                address += qsa.ToString();
            }

            // The request goes through the client that PlexClient.FromItem picks for this item,
            // with the cache bypassed.
            PlexClient client = PlexClient.FromItem(this);
            // promptRetry is passed on to the request. The delegate runs when the response
            // arrives, not before GetDetailedItem returns.
            client.GetContainerAsyncNoCache(address, delegate(IRequestBase request, ValralioMediaServerResult result)
            {
                PlexItem detailedItem = null;
                if (result.IsSuccessful)
                {
                    // First() throws InvalidOperationException if the successful container has no
                    // children.
                    detailedItem = result.Container.Children.First();
                    // The view state and identity attributes of this item are carried onto the
                    // fresh copy. The "key" uses CopyAttribute rather than the Try variant.
                    detailedItem.TryCopyAttribute(this, "recommender");
                    detailedItem.TryCopyAttribute(this, "viewCount");
					detailedItem.TryCopyAttribute(this, "viewOffset");
                    detailedItem.TryCopyAttribute(this, "id");
                    detailedItem.CopyAttribute(this, "key");

                    // In some situations PMS will replace our requested identifier with 'com.plexapp.system'. Make sure we don't break
                    string v1 = ContainerProperties.Get("identifier");
                    // If the response's container identifier is the system one and differs from
                    // ours, ours is restored. This keeps IsLibraryItem, IsChannelItem and
                    // IsMyPlexItem giving the same answer for the detailed copy.
                    string v2 = detailedItem.ContainerProperties.Get("identifier");
                    if (v1 != v2 && v2 == "com.plexapp.system")
                    {
                        detailedItem.ContainerProperties.Set("identifier", v1);
                    }

                    // Marked only on success. On failure the callback still runs, with null.
                    detailedItem.IsDetailedItem = true;
                }

                callback(detailedItem);
            }, promptRetry, false);

        }

        /// <summary>
        /// Copies a container attribute only when the container has it, the item lacks it, and the
        /// attribute is not "thumb".
        /// </summary>
        private void CopyFromParent(ValralioContainer container, string attribute)
        {
            if (container.Has(attribute) && !Has(attribute) && attribute != "thumb")
            {
                Set(attribute, container.Get(attribute));
            }
        }

        /// <summary>
        /// Two routes. For a MyPlex client given a token, the item is removed from a playlist by
        /// its "id". Otherwise a DELETE is sent to the item's own Address on its Client. The
        /// callback reports only whether the request succeeded.
        /// </summary>
        public void DeleteItem(Action<bool> callback, string _authtoken = null)
        {
            PlexClient client;
            string address;

            if (Client.IsMyPlex && _authtoken != null)
            {
                // A missing id or an unusable token fails synchronously with PlexException, before
                // any request is made.
                string id = Get("id");
                client = PlexClient.FromMyPlexAccessToken(_authtoken);
                if (string.IsNullOrEmpty(id) || client == null)
                {
					throw new PlexException("Item cannot be deleted");
                }

                // The playlist is chosen by IsRecommendedItem. For example, id "42" with a
                // "recommender" attribute gives /pms/playlists/recommendations/items/42; without
                // one it gives /pms/playlists/queue/items/42.
                address = string.Format("/pms/playlists/{0}/items/{1}", IsRecommendedItem ? "recommendations" : "queue", id);
            }
            else
            {
                client = Client;
                address = Address;
            }

            client.SendDeleteRequestAsync(address, delegate(IRequestBase request, EmptyWebResult result)
            {
                if (result.IsSuccessful)
                {
                    callback(true);
                }
                else
                {
                    callback(false);
                }
            });
        }

        /// <summary>
        /// Relies on the declaration order of PlexItemType, because enum comparison uses the
        /// underlying values. Types strictly between Unknown and MediaContainer are items, and
        /// IsDirectory claims MediaContainer and everything after it. Reordering the enum changes
        /// both.
        /// </summary>
        public bool IsItem
        {
            get
            {
                return (Type > PlexItemType.Unknown && Type < PlexItemType.MediaContainer);
            }
        }

        public bool IsDirectory()
        {
            return Type >= PlexItemType.MediaContainer;
        }

        /// <summary>
        /// GenericVideoItem covers every Video element whose type is not movie, episode or clip, so
        /// any Video element counts here.
        /// </summary>
        public bool IsVideoItem
        {
            get
            {
                return Type == PlexItemType.MovieItem ||
                    Type == PlexItemType.EpisodeItem ||
                    Type == PlexItemType.ClipItem ||
                    Type == PlexItemType.GenericVideoItem;
            }
        }

        public bool IsMovieItem
        {
            get
            {
                return Type == PlexItemType.MovieItem;
            }
        }

        public bool IsMusicItem
        {
            get
            {
                return Type == PlexItemType.TrackItem;
            }
        }

        public bool IsPhotoItem
        {
            get
            {
                return Type == PlexItemType.PhotoItem;
            }
        }

        public bool IsMediaItem
        {
            get
            {
                return IsVideoItem || IsMusicItem || IsPhotoItem;
            }
        }

        /// <summary>
        /// The three checks cover disjoint types. Anything that is not a video, track or photo item
        /// maps to None.
        /// </summary>
        public MediaType MediaType
        {
            get
            {
                if (IsVideoItem) return MediaType.Video;
                if (IsMusicItem) return MediaType.Music;
                if (IsPhotoItem) return MediaType.Photo;
                return MediaType.None;
            }
        }

        /// <summary>
        /// True if any media declares the "webkit" protocol or any of its parts reports IsWebkit.
        /// An item with no Media is never webkit.
        /// </summary>
        public bool IsWebkitItem
        {
            get
            {
                foreach (PlexMedia media in Media)
                {
                    if (media.Get("protocol") == "webkit") return true;

                    foreach (ValralioPart part in media.Parts)
                    {
                        if (part.IsWebkit) return true;
                    }
                }

                return false;
            }
        }

        public bool IsAvailable
        {
            get
            {
                string reason;
                return IsItemAvailable(out reason);
            }
        }

        /// <summary>
        /// Only webkit items can be unavailable, and only when the item's client connects to
        /// localhost or through MyPlex. In that case reason carries the user-facing message;
        /// otherwise it is null.
        /// </summary>
        public bool IsItemAvailable(out string reason)
        {
            if ( IsWebkitItem)
            {
                PlexClient client = PlexClient.FromItem(this);
                if (client.Connection.IsLocalhost() || client.IsMyPlex)
                {
                    reason = "This video requires Flash or Silverlight and cannot be played back on the same machine as the Plex Media Server.";
                    return false;
                }
            }

            reason = null;
            return true;
        }

        public bool IsAllLeavesItem
        {
            get
            {
                return Get("key").EndsWith("allLeaves");
            }
        }

        /// <summary>
        /// The "deferred" attribute must be present and equal to exactly 1. When it is absent the
        /// result is false without parsing anything.
        /// </summary>
        public bool IsDeferred
        {
            get
            {
                return Has("deferred") && Get<int>("deferred") == 1;
            }
        }

        /// <summary>
        /// Decided by the container's "identifier", not by anything on the item itself.
        /// </summary>
        public bool IsLibraryItem
        {
            get
            {
                return ContainerProperties.Get("identifier") == "com.plexapp.plugins.library";
            }
        }

        /// <summary>
        /// Checks the connection of Client (the item's own, possibly replaced client), not the one
        /// PlexClient.FromItem returns.
        /// </summary>
        public bool IsCloudSyncItem
        {
            get
            {
                if (!IsLibraryItem)
                {
                    return false;
                }

                return Client.Connection.IsMyPlex;
            }
        }

        public bool IsItemFromSecondaryServer
        {
            get
            {
                PlexClient itemClient = PlexClient.FromItem(this);
                return itemClient.IsSecondaryServer;
            }
        }

        /// <summary>
        /// The four section types come only from GetItemType, for Directory elements that
        /// IsLibrarySectionNode accepts.
        /// </summary>
        public bool IsLibrarySection
        {
            get
            {
                return (Type == PlexItemType.MovieSection
                    || Type == PlexItemType.ShowSection
                    || Type == PlexItemType.MusicSection
                    || Type == PlexItemType.PhotoSection);
            }
        }

        public bool IsLocalOrOwnedLibraryItem
        {
            get
            {
                return IsLibraryItem && Client.IsLocalOrOwnedServer;
            }
        }

        /// <summary>
        /// Any container that has an identifier other than the library and myplex ones counts as a
        /// channel.
        /// </summary>
        public bool IsChannelItem
        {
            get
            {
                return !IsLibraryItem && !IsMyPlexItem && ContainerProperties.Has("identifier");
            }
        }

        /// <summary>
        /// Channel items whose media Normalize had to synthesize are excluded.
        /// </summary>
        public bool IsModernChannelItem
        {
            get
            {
                return IsChannelItem && !IsMediaSynthesized;
            }
        }

        public bool IsRecommendedItem
        {
            get
            {
                return !string.IsNullOrEmpty(Get("recommender"));
            }
        }

        public bool IsLocallySyncedItem()
        {
            return false;
        }

        /// <summary>
        /// Only Channel items get a type, found from the prefix of their "key". For example,
        /// "/video/foo" gives Video and "/photos/x" gives Photo. Any other key or item type gives
        /// None.
        /// </summary>
        public MediaType ChannelType
        {
            get
            {
                if (Type == PlexItemType.Channel)
                {
                    string key = Get("key");

                    if (key.StartsWith("/video")) return MediaType.Video;
                    if (key.StartsWith("/music")) return MediaType.Music;
                    if (key.StartsWith("/photos")) return MediaType.Photo;
                }

                return MediaType.None;
            }
        }

        public bool IsMyPlexItem
        {
            get
            {
                return ContainerProperties.Get("identifier") == "com.plexapp.plugins.myplex";
            }
        }

        /// <summary>
        /// Any non-zero "paging" value counts as paged.
        /// </summary>
        public bool IsPaged
        {
            get
            {
                return Get<int>("paging") != 0;
            }
        }

        /// <summary>
        /// Non-library items are always treated as known. A library item needs every media to know
        /// its accessibility, so an empty Media list also counts as known.
        /// </summary>
        public bool IsAccessibilityKnown
        {
            get
            {
                // Checking accessibility is only relevant for library items
                if (!IsLibraryItem)
                {
                    return true;
                }

                foreach (PlexMedia media in Media)
                {
                    if (!media.IsAccessibilityKnown)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Unlike IsAccessibilityKnown, a library item with no Media returns false here, since no
        /// media is accessible.
        /// </summary>
        public bool IsAccessible
        {
            get
            {
                // Checking accessibility is only relevant for library items
                if (!IsLibraryItem)
                {
                    return true;
                }

                // consider it accessible if any part accessible.
                foreach (PlexMedia media in Media)
                {
                    if (media.IsAccessible)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// DateTime.TryParse uses the current culture. A missing or unparseable date gives
        /// DateTime.MinValue rather than an exception.
        /// </summary>
        public DateTime OriginallyAvailable
        {
            get
            {
                DateTime availDate;
                string availString = Get("originallyAvailableAt");
                if (!string.IsNullOrEmpty(availString) && DateTime.TryParse(availString, out availDate))
                {
                    return availDate;
                }

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// "path" wins over "key", and the result is resolved against ContainerAddress.
        /// AddressParameters are appended as a query string even when neither attribute exists.
        /// </summary>
        public string Address
        {
            get
            {
                string address = Get("path");
                if (string.IsNullOrEmpty(address))
                {
                    address = Get("key");
                }

                if (!string.IsNullOrEmpty(address))
                {
                    address = PlexClient.CombinePaths(ContainerAddress, address);
                }

                if (AddressParameters != null && AddressParameters.Count > 0)
                {
                    QueryStringAppender qsa = new QueryStringAppender(address);
                    foreach (KeyValuePair<string, string> kvp in AddressParameters)
                    {
                        qsa[kvp.Key] = kvp.Value;
                    }

                    address += qsa.ToString();
                }

                return address;
            }
        }

        public Uri AbsoluteUrl
        {
            get
            {
                return new Uri(MakeAbsoluteUrl(Address));
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return Get("duration").ToDuration();
            }
        }

        /// <summary>
        /// Stored as whole milliseconds. Setting zero deletes the attribute rather than storing 0,
        /// and skips the timestamp. Any other value is rounded, for example 1.5 s becomes 1500, and
        /// stamps viewStateUpdatedAt with the current UTC time.
        /// </summary>
        public TimeSpan ViewOffset
        {
            get
            {
                return TimeSpan.FromMilliseconds(Get<int>("viewOffset"));
            }

            set
            {
                if (value == TimeSpan.Zero)
                {
                    Delete("viewOffset");
                    return;
                }
                Set("viewOffset", (long)Math.Round(value.TotalMilliseconds));
                Set("viewStateUpdatedAt", DateTime.UtcNow.ToTime_t());
            }
        }

        /// <summary>
        /// Follows the same rule as ViewOffset: 0 deletes the attribute without a timestamp, and
        /// any other count is stored and stamps viewStateUpdatedAt.
        /// </summary>
        public int ViewCount
        {
            get
            {
                return Get<int>("viewCount");
            }

            set
            {
                if (value == 0)
                {
                    Delete("viewCount");
                    return;
                }
                Set("viewCount", value);
                Set("viewStateUpdatedAt", DateTime.UtcNow.ToTime_t());
            }
        }
        
        /// <summary>
        /// "userRating" is preferred over "rating" and parsed with the invariant culture, so "7.5"
        /// gives 7.5 and "abc" gives null. The setter only touches "userRating", so clearing it
        /// makes the getter fall back to "rating".
        /// </summary>
        public double? Rating
        {
            get
            {
                string rating = GetFirstOf("userRating", "rating");
                if (string.IsNullOrEmpty(rating))
                    return null;
                
                double r;
                if (!double.TryParse(rating, NumberStyles.Number, CultureInfo.InvariantCulture, out r))
                    return null;    

                return r;
            }

            set
            {
                if(value != null)
                {
                    Set("userRating", (double)value);
                }
                else
                {
                    Delete("userRating");
                }
            }
        }

        /// <summary>
        /// MyPlex items always qualify. Library items qualify when their server is multiuser or
        /// locally owned and is not a secondary server. Everything else does not.
        /// </summary>
        private bool IsPersonalizableItem
        {
            get
            {
                if (IsMyPlexItem) return true;

                if (IsLibraryItem)
                {
                    PlexClient itemClient = PlexClient.FromItem(this);
                    return (itemClient.IsMultiuserServer || Client.IsLocalOrOwnedServer) && !itemClient.IsSecondaryServer;
                }

                return false;
            }
        }

        public bool CanRate
        {
            get
            {
                return IsPersonalizableItem;
            }
        }

        public bool CanMarkAsWatched
        {
            get
            {
                // Offered for unwatched items (viewCount 0) and for partly watched ones. For
                // example, viewCount 2 with no offset gives false.
                return IsPersonalizableItem && (Get<int>("viewCount") == 0 || ViewOffset > TimeSpan.Zero);
            }
        }

        public bool CanMarkAsUnwatched
        {
            get
            {
                // Partly watched items satisfy both this and CanMarkAsWatched, so both actions can
                // be offered at once.
                return IsPersonalizableItem && (Get<int>("viewCount") > 0 || ViewOffset > TimeSpan.Zero);
            }
        }

        /// <summary>
        /// MyPlex items can always be deleted. Other items must be local or owned library items
        /// that did not come from a secondary server.
        /// </summary>
        public bool CanDelete
        {
            get
            {
                if (IsMyPlexItem)
                {
                    return true;
                }

                if (!IsLocalOrOwnedLibraryItem)
                {
                    return false;
                }

                PlexClient itemClient = PlexClient.FromItem(this);
                return !itemClient.IsSecondaryServer; 
            }
        }

        public bool CanQueue
        {
            get
            {
                return IsModernChannelItem || IsRecommendedItem;
            }
        }

        /// <summary>
        /// CanShare below uses the same test: the item has a "url" attribute.
        /// </summary>
        public bool CanRecommend
        {
            get
            {
                return Has("url");
            }
        }

        public bool CanShare
        {
            get
            {
                return Has("url");
            }
        }

        /// <summary>
        /// Looked up in order: the item's own attribute, then the container's (needed for listings
        /// that only carry it there), then the item's "uuid" for section items only.
        /// </summary>
        public string LibrarySectionUuid
        {
            get
            {
                // First try the item itself.
                string rid = Get("librarySectionUUID");

                if (string.IsNullOrEmpty(rid))
                {
                    // /all?type=xx contains librarySectionID in the container list,
                    // hence requires this code.
                    rid = ContainerProperties.Get("librarySectionUUID");

                    if (string.IsNullOrEmpty(rid) && IsLibrarySection)
                    {
                        rid = Get("uuid");
                    }
                }
                
                return rid;
            }
        }

        public string MakeFullPath(string path)
        {
            return PlexClient.CombinePaths(ContainerAddress, path);
        }

        /// <summary>
        /// Returns a missing or empty attribute unchanged instead of combining it with the
        /// container address.
        /// </summary>
        public string GetFullPath(string attr)
        {
            string relativePath = Get(attr);
            if (!string.IsNullOrEmpty(relativePath))
            {
                relativePath = MakeFullPath(relativePath);
            }

            return relativePath;
        }

        /// <summary>
        /// Uses one name both to read the source attribute and as the path segment.
        /// </summary>
        public string GetMediaFlagAddress(ValralioObject source, string attribute)
        {
            return GetMediaFlagAddress(source, attribute, attribute);
        }

        /// <summary>
        /// Returns null when the source, the container's "mediaTagPrefix" or the source's attribute
        /// value is missing. Otherwise it joins the prefix, mediaAttribute and the URI-escaped
        /// value in that order, so a value "Dolby Digital" becomes "Dolby%20Digital". A
        /// "mediaTagVersion" on the container is appended as parameter "t".
        /// </summary>
        public string GetMediaFlagAddress(ValralioObject source, string attribute, string mediaAttribute)
        {
            if (source == null)
                return null;

            string prefix = ContainerProperties.Get("mediaTagPrefix");
            if(string.IsNullOrEmpty(prefix))
                return null;
            
            string tag = source.Get(attribute);
            if(string.IsNullOrEmpty(tag))
                return null;

            string media = PlexClient.CombinePaths(prefix, mediaAttribute);
            media = PlexClient.CombinePaths(media, Uri.EscapeUriString(tag));

            string version = ContainerProperties.Get("mediaTagVersion");
            if (!string.IsNullOrEmpty(version))
            {
                QueryStringAppender qsa = new QueryStringAppender(media);
                qsa.Add("t", version);
                media += qsa.ToString();
            }

            return media;
        }

        /// <summary>
        /// The element name picks the broad kind. Only Video and Directory also consult the "type"
        /// attribute, and Directory types that also exist as sections are split by
        /// IsLibrarySectionNode. Unrecognized names, or an element with neither name nor type, give
        /// Unknown, which makes the constructor throw.
        /// </summary>
        internal static PlexItemType GetItemType(XmlReader reader)
        {
            string name = reader.Name;
            string typeattr = reader["type"];

            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(typeattr))
            {
                return PlexItemType.Unknown;
            }

            // If this starts to hurt performance, we can make it a static Dictionary.
            if (name == "Video")
            {
                if (typeattr == "movie")
                {
                    return PlexItemType.MovieItem;
                }

                if (typeattr == "episode")
                {
                    return PlexItemType.EpisodeItem;
                }

                if (typeattr == "clip")
                {
                    return PlexItemType.ClipItem;
                }

                return PlexItemType.GenericVideoItem;
            }

            // Returned whatever the "type" attribute says.
            if (name == "Podcast")
            {
                // Podcast directories have an odd combination of
                // name/type attributes.
                return PlexItemType.PodcastDirectory;
            }

            if (name == "Directory")
            {
                if (typeattr == "plugin" || typeattr == "channel")
                {
                    return PlexItemType.Channel;
                }

                if (typeattr == "show")
                {
                    if (!IsLibrarySectionNode(reader))
                    {
                        return PlexItemType.ShowDirectory;
                    }
                    else
                    {
                        return PlexItemType.ShowSection;
                    }
                }

                if (typeattr == "season")
                {
                    return PlexItemType.SeasonDirectory;
                }

                if (typeattr == "movie")
                {
                    if (!IsLibrarySectionNode(reader))
                    {
                        return PlexItemType.MovieDirectory;
                    }
                    else
                    {
                        return PlexItemType.MovieSection;
                    }
                }

                if (typeattr == "artist")
                {
                    if (!IsLibrarySectionNode(reader))
                    {
                        return PlexItemType.ArtistDirectory;
                    }
                    else
                    {
                        return PlexItemType.MusicSection;
                    }
                }

                if (typeattr == "album")
                {
                    return PlexItemType.AlbumDirectory;
                }

                if (typeattr == "photo" || typeattr == "photoalbum")
                {
                    if (!IsLibrarySectionNode(reader))
                    {
                        return PlexItemType.PhotoDirectory;
                    }
                    else
                    {
                        return PlexItemType.PhotoSection;
                    }
                }

                if (typeattr == "genre")
                {
                    return PlexItemType.GenreDirectory;
                }

                if (typeattr == "person")
                {
                    return PlexItemType.Person;
                }

                if (typeattr == "filter")
                {
                    return PlexItemType.FilterDirectory;
                }

                // A Directory with no type is checked for "settings" first, then "search". A
                // Directory with a type not listed above, or none of these flags, stays a plain
                // Directory.
                if (string.IsNullOrEmpty(typeattr))
                {
                    string isSettings = reader["settings"];
                    if (isSettings == "1")
                    {
                        return PlexItemType.SettingsDirectory;
                    }

                    string isSearch = reader["search"];
                    if (isSearch == "1")
                    {
                        return PlexItemType.SearchDirectory;
                    }
                }

                return PlexItemType.Directory;
            }

            if (name == "Artist")
            {
                return PlexItemType.ArtistDirectory;
            }

            if (name == "Album")
            {
                return PlexItemType.AlbumDirectory;
            }

            if (name == "Track")
            {
                return PlexItemType.TrackItem;
            }

            if (name == "Playlist")
            {
                return PlexItemType.PlayListDirectory;
            }

            if (name == "Genre")
            {
                return PlexItemType.GenreDirectory;
            }

            if (name == "Photo")
            {
                return PlexItemType.PhotoItem;
            }

            if (name == "Setting")
            {
                return PlexItemType.SettingItem;
            }

            if (name == "User")
            {
                return PlexItemType.UserItem;
            }

            if (name == "Server")
            {
                return PlexItemType.ServerItem;
            }

            if (name == "Provider")
            {
                return PlexItemType.SearchProvider;
            }

            if (name == "MediaContainer")
            {
                return PlexItemType.MediaContainer;
            }

            if (name == "ASContainer")
            {
                return PlexItemType.ASContainer;
            }

            if (name == "Response")
            {
                return PlexItemType.ErrorResponse;
            }

            if (name == "TranscodeSession")
            {
                return PlexItemType.TranscodeSession;
            }

            if (name == "TranscodeJob")
            {
                return PlexItemType.TranscodeJob;
            }

            if (name == "Player")
            {
                return PlexItemType.Player;
            }

            if (name == "Device")
            {
                return PlexItemType.Device;
            }

            if (name == "Hub")
            {
                return PlexItemType.Hub;
            }

            if (name == "Related")
            {
                return PlexItemType.Related;
            }

            if (name == "Command")
            {
                return PlexItemType.Command;
            }

            return PlexItemType.Unknown;
        }

        /// <summary>
        /// A node counts as a section if it has a non-empty "agent" or "serverName" attribute.
        /// </summary>
        private static bool IsLibrarySectionNode(XmlReader reader)
        {
            // We can't be sure a node is a library node (types overlap), but these are typically present.
            return !string.IsNullOrEmpty(reader["agent"]) || !string.IsNullOrEmpty(reader["serverName"]);
        }

        /// <summary>
        /// The season comes from the item's "parentIndex", or from the container's when that is 0.
        /// For example, index 3 with season 2 gives "S2 • E3", and index 3 with no season gives
        /// "E3". An index of 0 gives an empty string even when the season is known.
        /// </summary>
        public string GetEpisodeNumber()
        {
            int epIndex = Get<int>("index");
            int seasonIndex = Get<int>("parentIndex");
            if (seasonIndex == 0) seasonIndex = ContainerProperties.Get<int>("parentIndex");

            if (epIndex > 0 && seasonIndex > 0)
            {
                return string.Format("S{0} • E{1}", seasonIndex, epIndex);
            }

            if (epIndex > 0)
            {
                return string.Format("E{0}", epIndex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup as GetEpisodeNumber with longer words and no space before the numbers: index
        /// 3 in season 2 gives "Season2 Episode3".
        /// </summary>
        public string GetLongEpisodeNumber()
        {
            int epIndex = Get<int>("index");
            int seasonIndex = Get<int>("parentIndex");
            if (seasonIndex == 0) seasonIndex = ContainerProperties.Get<int>("parentIndex");

            if (epIndex > 0 && seasonIndex > 0)
            {
                return string.Format("Season{0} Episode{1}", seasonIndex, epIndex);
            }

            if (epIndex > 0)
            {
                return string.Format("Episode{0}", epIndex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries title, titleSort and name first, then a fallback that depends on the type. Types
        /// without a fallback get an empty string.
        /// </summary>
        public string GetTitle()
        {
            string title = GetFirstOf("title", "titleSort", "name");
            if (!string.IsNullOrEmpty(title))
            {
                return title;
            }

            if (Type == PlexItemType.TrackItem)
            {
                title = Get("track");
                if (!string.IsNullOrEmpty(title))
                {
                    return title;
                }

                // Tracks without a title fall back to the name of their first file.
                foreach (PlexMedia media in Media)
                {
                    foreach (ValralioPart part in media.Parts)
                    {
                        string path = part.Get("file");
                        if (!string.IsNullOrEmpty(path))
                        {
                            return Path.ChangeExtension(path, string.Empty);
                        }
                    }
                }

                return string.Empty;
            }

            if (Type == PlexItemType.SettingItem)
            {
                return Get("id");
            }

            if (Type == PlexItemType.AlbumDirectory)
            {
                return Get("album");
            }

            if (Type == PlexItemType.GenreDirectory)
            {
                return Get("genre");
            }

            if (Type == PlexItemType.SearchDirectory)
            {
                return Get("name");
            }

            return string.Empty;
        }

        /// <summary>
        /// The prefix is the first of grandparentTitle, titleSort or name, so an item with
        /// titleSort but no grandparentTitle still gets one. For example, grandparentTitle "Show"
        /// and title "Pilot" give "Show - Pilot". The fallbacks below match GetTitle.
        /// </summary>
        public string GetLongTitle()
        {
            string title = GetFirstOf("grandparentTitle", "titleSort", "name");
            string longTitlePrefix = title;
            title = GetFirstOf("title", "titleSort", "name");
            // append the longTitlePrefix on the item's title
            title = string.IsNullOrEmpty(longTitlePrefix) ? title : (longTitlePrefix + " - " + title);

            if (!string.IsNullOrEmpty(title))
            {
                return title;
            }

            if (Type == PlexItemType.TrackItem)
            {
                title = Get("track");
                if (!string.IsNullOrEmpty(title))
                {
                    return title;
                }

                // Tracks without a title fall back to the name of their first file.
                foreach (PlexMedia media in Media)
                {
                    foreach (ValralioPart part in media.Parts)
                    {
                        string path = part.Get("file");
                        if (!string.IsNullOrEmpty(path))
                        {
                            return Path.ChangeExtension(path, string.Empty);
                        }
                    }
                }

                return string.Empty;
            }

            if (Type == PlexItemType.SettingItem)
            {
                return Get("id");
            }

            if (Type == PlexItemType.AlbumDirectory)
            {
                return Get("album");
            }

            if (Type == PlexItemType.GenreDirectory)
            {
                return Get("genre");
            }

            if (Type == PlexItemType.SearchDirectory)
            {
                return Get("name");
            }

            return string.Empty;
        }

        /// <summary>
        /// Which source is used depends on the type: the studio for shows, the title for artists,
        /// the container's title2 for albums, tags for movies and episodes, and the container's
        /// title1 for tracks. Other types get an empty string.
        /// </summary>
        public string GetCreator()
        {
            // Show is a special case. For some reason it passes a studio instead of an actual prop of the item
            if(Type == PlexItemType.ShowDirectory)
            {
                return Get("studio");
            }

            if (Type == PlexItemType.ArtistDirectory)
            {
                return GetTitle();
            }

            if (Type == PlexItemType.AlbumDirectory)
            {
                return ContainerProperties.Get("title2");
            }

            if (Type == PlexItemType.MovieItem || Type == PlexItemType.EpisodeItem)
            {
                // For movies we want attr list of directors then writers (comma seperated if have multiple)
                return GetFirstTagOf("Director", "Writer");
            }

            if (Type == PlexItemType.TrackItem)
            {
                return ContainerProperties.Get("title1");
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the value as stored, still relative. GetAbsoluteThumb is the variant that
        /// resolves it.
        /// </summary>
        public string GetThumb()
        {
            string thumbLink = Get("thumb");
            if (!string.IsNullOrEmpty(thumbLink))
            {
                return thumbLink;
            }

            if (Thumbs.Count > 0)
            {
                return Thumbs[0].Get("key");
            }

            return string.Empty;
        }

        /// <summary>
        /// Same as Address without the AddressParameters query string.
        /// </summary>
        public string GetAddress()
        {
            string address = Get("path");
            if (string.IsNullOrEmpty(address))
            {
                address = Get("key");
            }

            if (!string.IsNullOrEmpty(address))
            {
                address = PlexClient.CombinePaths(ContainerAddress, address);
            }

            return address;
        }

        public string GetAbsoluteAddress()
        {
            return MakeAbsoluteUrl(GetAddress());
        }

        /// <summary>
        /// Resolves the path against ContainerAddress, then lets the client returned by
        /// PlexClient.FromItem turn it into a full URL.
        /// </summary>
        public string MakeAbsoluteUrl(string path)
        {
            PlexClient client = PlexClient.FromItem(this);
            return client.MakeAbsoluteUrl(PlexClient.CombinePaths(ContainerAddress, path));
        }

        public string GetAbsoluteThumb()
        {
            string thumb = GetThumb();

            if (!string.IsNullOrEmpty(thumb))
            {
                thumb = MakeAbsoluteUrl(thumb);
            }

            return thumb;
        }

        public string GetAbsolute(string name)
        {
            string link = Get(name);

            if (!string.IsNullOrEmpty(link))
            {
                link = MakeAbsoluteUrl(link);
            }

            return link;
        }

        /// <summary>
        /// Picks the first available of name, prompt and title.
        /// </summary>
        public string GetSearchString()
        {
            // 'name' means the text to show in a search box when doing a search
            // real search providers uses 'prompt'
            // HomeVideos (channel) and old-style search providers use 'title'
            return GetFirstOf("name", "prompt", "title");
        }

        public string GetImageTranscodeUrl(string key, string codec, int maxWidth, int maxHeight)
        {
            string actualThumbUrl = PlexClient.CombinePaths(ContainerAddress, key);
            Uri thumbUri = new Uri(actualThumbUrl, UriKind.RelativeOrAbsolute);

            if (!thumbUri.IsAbsoluteUri || string.IsNullOrEmpty(thumbUri.Host))
            {
                // The relative key is resolved against a loopback base, then the scheme, host and
                // port are forced explicitly.
                UriBuilder thumbUriBuilder = new UriBuilder(new Uri(new Uri("http://127.0.0.1"), thumbUri));
                thumbUriBuilder.Scheme = Uri.UriSchemeHttp;
                thumbUriBuilder.Host = "127.0.0.1";
                thumbUriBuilder.Port = PlexClient.DefaultPort;
                thumbUri = thumbUriBuilder.Uri;
            }
            else
            {
                // Some streaming services don't handle encrypted URLs for thumbs all too
                // well, so switch those to http.
                if (thumbUri.Scheme == Uri.UriSchemeHttps)
                {
                    UriBuilder thumbUriBuilder = new UriBuilder(thumbUri);
                    thumbUriBuilder.Scheme = Uri.UriSchemeHttp;
                    thumbUriBuilder.Port = 80;
                    thumbUri = thumbUriBuilder.Uri;
                }

                Uri serverUrl = Client.Connection.Address;
                // Only the host names are compared. A matching image is rewritten to loopback on
                // the default port, whatever port it had.
                if (serverUrl.Host == thumbUri.Host)
                {
                    UriBuilder thumbUriBuilder = new UriBuilder(thumbUri);
                    thumbUriBuilder.Host = "127.0.0.1";
                    thumbUriBuilder.Port = PlexClient.DefaultPort;
                    thumbUri = thumbUriBuilder.Uri;
                }
            }

            // EscapeDataString encodes the whole source URL, including its ?, & and /, so it
            // becomes a single "url" value and does not break up the outer query.
            string thumbString = string.Format("/photo/:/transcode?width={0}&height={1}&format={2}&url={3}", maxWidth, maxHeight, codec, Uri.EscapeDataString(thumbUri.AbsoluteUri));
            return MakeAbsoluteUrl(thumbString);
        }

        /// <summary>
        /// Repeats the constructor's track attribute mapping. Track, generic video and photo items
        /// without Media get one placeholder media with one part keyed by the item's "key". Music
        /// items get part containers and a default audio stream. Four container attributes are then
        /// copied with TryCopyAttribute, "thumb" included, unlike CopyFromParent.
        /// </summary>
        public void Normalize(ValralioContainer container)
        {
            if (Type == PlexItemType.TrackItem)
            {
                if (Has("artist")) Set("grandparentTitle", Get("artist"));
                if (Has("album")) Set("parentTitle", Get("album"));
                if (Has("track")) Set("title", Get("track"));
                if (Has("totalTime")) Set("duration", Get("totalTime"));
            }
            
            if (Media.Count == 0)
            {
                if (Type == PlexItemType.TrackItem || Type == PlexItemType.GenericVideoItem || Type == PlexItemType.PhotoItem)
                {
                    // Marks the item so GetDetailedItem skips its request and IsModernChannelItem
                    // returns false.
                    IsMediaSynthesized = true;
                    PlexMedia media = new PlexMedia(this);
                    Media.Add(media);

                    ValralioPart part = new ValralioPart(media);
                    media.Parts.Add(part);
                    part.Set("key", Get("key"));

                    // When iTunes returns '.m4a' files it doesn't set an audioCodec or
                    // a container on the item. We'll do our best guess, and setting both the
                    // media and the part, because the media needs to actually exist since
                    // so much other code depends on its root existing.
                    if (Type == PlexItemType.TrackItem && container.Get("identifier") == "com.plexapp.plugins.itunes")
                    {
                        string filePath = Get("key");
                        string ext = System.IO.Path.GetExtension(filePath);
                        string container2 = null;
                        string codec = null;

                        // Extensions are compared case-insensitively, so ".MP3" also gives mp3 as
                        // both the container and the codec.
                        if (ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                        {
                            container2 = "mp3";
                            codec = "mp3";
                        }
                        else if (ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase) || ext.Equals(".m4b", StringComparison.OrdinalIgnoreCase))
                        {
                            long size = Get<long>("size");
                            long duration = Get<long>("totalTime");

                            // Integer division of byte size by totalTime, guarded against zero.
                            // For example, 3,000,000 / 240,000 = 12, which is at most 75, so mp4
                            // and aac are set. A ratio above 75 leaves both unset.
                            if (size != 0 && duration != 0 && size / duration <= 75)
                            {
                                container2 = "mp4";
                                codec = "aac";
                            }
                        }

                        if (!string.IsNullOrEmpty(container2))
                        {
                            media.Set("container", container2);
                            part.Set("container", container2);
                        }

                        if (!string.IsNullOrEmpty(codec))
                        {
                            media.Set("audioCodec", codec);
                            part.Set("audioCodec", codec);
                        }
                    }
                }
            }

            if (IsMusicItem)
            {
                foreach (PlexMedia media in Media)
                {
                    foreach (ValralioPart part in media.Parts)
                    {
                        if (!part.Has("container"))
                        {
                            string cont = media.Get("container");
                            if (!string.IsNullOrEmpty(cont))
                            {
                                part.Set("container", cont);
                            }
                        }

                        // A stream is synthesized only for parts that have none. It is created as
                        // an Audio stream and copies each of codec, channels, bitrate and duration
                        // from the media when present.
                        if (part.Streams.Count == 0)
                        {
                            ValralioStream stream = new ValralioStream(PlexStreamType.Audio, true);
                            part.Streams.Add(stream);

                            string attr = media.Get("audioCodec");
                            if (!string.IsNullOrEmpty(attr))
                            {
                                stream.Set("codec", attr);
                            }

                            attr = media.Get("audioChannels");
                            if (!string.IsNullOrEmpty(attr))
                            {
                                stream.Set("channels", attr);
                            }

                            attr = media.Get("bitrate");
                            if (!string.IsNullOrEmpty(attr))
                            {
                                stream.Set("bitrate", attr);
                            }

                            attr = media.Get("duration");
                            if (!string.IsNullOrEmpty(attr))
                            {
                                stream.Set("duration", attr);
                            }
                        }
                    }
                }
            }

            this.TryCopyAttribute(container, "grandparentTitle");
            this.TryCopyAttribute(container, "parentTitle");
            this.TryCopyAttribute(container, "thumb");
            this.TryCopyAttribute(container, "art");
        }

        /// <summary>
        /// Null when there is no media. Also null when the first media has no parts, even if a
        /// later media has some.
        /// </summary>
        public ValralioPart GetFirstPart()
        {
            PlexMedia media = Media.FirstOrDefault();
            if (media == null)
            {
                return null;
            }

            return media.Parts.FirstOrDefault();
        }

        /// <summary>
        /// Items are ordered by absolute URL first, and the listed attributes only break ties.
        /// </summary>
        public static int CompareAbsoluteUrlAndAttributes(PlexItem item1, PlexItem item2, params string[] attributes)
        {
            int c = CompareAbsoluteUrl(item1, item2);
            if (c != 0)
            {
                return c;
            }

            return CompareAttributes(item1, item2, attributes);
        }

        public static int CompareAbsoluteUrl(PlexItem item1, PlexItem item2)
        {
            // Handles identical references and two nulls together. A null item sorts before any
            // non-null one.
            if (object.ReferenceEquals(item1, item2))
            {
                return 0;
            }

            if (item1 == null)
            {
                return -1;
            }

            if (item2 == null)
            {
                return 1;
            }

            // string.CompareTo compares using the current culture.
            return item1.AbsoluteUrl.SafeToString().CompareTo(item2.AbsoluteUrl.SafeToString());
        }

        public static int CompareAttributes(PlexItem item1, PlexItem item2, params string[] attributes)
        {
            if (object.ReferenceEquals(item1, item2))
            {
                return 0;
            }

            if (item1 == null)
            {
                return -1;
            }

            if (item2 == null)
            {
                return 1;
            }

            // The attributes are compared in the order given, and the first difference decides.
            // String.Compare is culture-sensitive and sorts null before any string. An empty
            // attribute list makes the items equal.
            foreach (string attribute in attributes)
            {
                string v1 = item1.Get(attribute);
                string v2 = item2.Get(attribute);

                int c = String.Compare(v1, v2);
                if (c != 0)
                {
                    return c;
                }
            }

            return 0;
        }

	/// <summary>
	/// Leaves every list, Client and ContainerAddress null. AddRelated returns such an instance as
	/// its fallback, and Read fills one in.
	/// </summary>
	public PlexItem() { }


            /// <summary>
            /// The order here must match Read exactly. Extras, Related, NetworkConnections,
            /// AddressParameters, HubContainer, IsMediaSynthesized and IsDetailedItem are not
            /// written, so they keep their unset values after a round trip.
            /// </summary>
            public  override void Write(BinaryWriter writer)
            {
                base.Write(writer);

                writer.Write(Client);

                writer.WriteString(ContainerAddress);
                writer.Write(ContainerProperties);

                writer.Write((Int32)Type);

                writer.WriteList(Media);

                writer.WriteList(Thumbs);

                writer.WriteList(Locations);
            }

            /// <summary>
            /// Reads the fields in the order Write wrote them. Type is read back as an Int32 cast
            /// to the enum.
            /// </summary>
            public override void Read(BinaryReader reader)
            {
                base.Read(reader);

                Client = reader.Read<PlexClient>();
                ContainerAddress = reader.ReadString();
                ContainerProperties = reader.Read<PropertyContainer>();

                Type = (PlexItemType)reader.ReadInt32();

                // Media needs a factory so that each PlexMedia is read with this item as its
                // owner.
                Media = reader.ReadList(MediaFactory);

                Thumbs = reader.ReadList<PlexThumb>();

                Locations = reader.ReadList<PlexLocation>();
            }
            
            private PlexMedia MediaFactory(BinaryReader reader)
            {
                return PlexMedia.Read(reader, this);
            }


        /// <summary>
        /// Marking as watched adds one to viewCount, for example 2 becomes 3. Marking as unwatched
        /// stores 0 rather than deleting it, unlike the ViewCount setter. Both delete viewOffset,
        /// and neither stamps viewStateUpdatedAt.
        /// </summary>
        public void SetWatched(bool watched)
        {
            int viewCount = watched ? Get<int>("viewCount") + 1 : 0;

            Set("viewCount", viewCount);
            Delete("viewOffset");
        }

        /// <summary>
        /// Uses the first of the named attributes that has a value, resolved against
        /// ContainerAddress. It returns null when none of them has a value.
        /// </summary>
        public Uri GetPhotoTranscodeUri(MediaResolution resolution, params string[] props)
        {
            PlexClient client = PlexClient.FromItem(this);
            string relativePath = GetFirstOf(props);
            if (string.IsNullOrEmpty(relativePath))
            {
                return null;
            }

            string mediaPath = MakeFullPath(relativePath);
            return PlexClient.GetPhotoTranscodeUri(client, resolution, mediaPath, false);
        }
    }
}
