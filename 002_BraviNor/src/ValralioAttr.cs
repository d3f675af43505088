/*
 * Holds attribute name strings as const fields, grouped by the regions marked in comments. Most
 * values are camelCase, but a member name does not reliably predict its value's case. Endings vary
 * between "ID" and "Id", and "ContainerAddress" is capitalized, so check the value before
 * comparing. Several values repeat across members or across other constant classes. Callers
 * compiled against these consts keep a copy of each value, so a change needs them rebuilt.
 */
namespace BraviNor
{
    public static class ValralioAttr
    {
        // Common
        public const string Content = "content";
        /// <summary>
        /// Type and Types are separate names, "type" and "types"; a lookup by one will not find the
        /// other.
        /// </summary>
        public const string Type = "type";
        public const string Types = "types";
        public const string Path = "path";
        public const string ViewGroup = "viewGroup";
        /// <summary>
        /// Key is the plain "key". RatingKey, ParentKey, GrandparentKey and ContainerKey are all
        /// distinct names, as are their Query_ forms.
        /// </summary>
        public const string Key = "key";
        public const string ExtraType = "extraType";
        /// <summary>
        /// UpdatedAt, ViewStateUpdatedAt and AddedAt are separate names; none aliases another.
        /// </summary>
        public const string UpdatedAt = "updatedAt";
        public const string MediaTagPrefix = "mediaTagPrefix";
        public const string MediaTagVersion = "mediaTagVersion";

        // Summary
        public const string Title = "title";
        public const string TitleSort = "titleSort";
        /// <summary>
        /// Title1 and Title2 sit beside Title, ParentTitle and GrandparentTitle as five distinct
        /// names.
        /// </summary>
        public const string Title1 = "title1";
        public const string Title2 = "title2";
        public const string ParentTitle = "parentTitle";
        public const string GrandparentTitle = "grandparentTitle";
        public const string Default = "default";
        public const string Label = "label";
        public const string Genre = "genre";
        public const string Album = "album";
        public const string Artist = "artist";
        public const string Track = "track";
        public const string Tagline = "tagline";
        public const string Summary = "summary";
        public const string Subtitle = "subtitle";
        /// <summary>
        /// Thumb is the first name ExtensionMethods.ToImageSourceAddress tries when no names are
        /// passed, followed by Art and Banner. ParentThumb and GrandparentThumb are not in that
        /// default list and must be passed explicitly.
        /// </summary>
        public const string Thumb = "thumb";
        public const string ParentThumb = "parentThumb";
        public const string GrandparentThumb = "grandparentThumb";
        public const string Year = "year";
        public const string Studio = "studio";
        public const string Tag = "tag";
        public const string OriginallyAvailableAt = "originallyAvailableAt";
        public const string LastAccessedAt = "lastAccessedAt";
        public const string LastSeenAt = "lastSeenAt";
        /// <summary>
        /// LeafCount, ViewedLeafCount and UnviewedLeafCount are three separate names.
        /// </summary>
        public const string LeafCount = "leafCount";
        public const string ViewedLeafCount = "viewedLeafCount";
        public const string Rating = "rating";
        public const string UserRating = "userRating";
        public const string ContentRating = "contentRating";
        public const string ParentYear = "parentYear";
        public const string Index = "index";
        public const string ParentIndex = "parentIndex";
        /// <summary>
        /// Art is the only name ExtensionMethods.ToImageBackground reads, and it is second among
        /// the default image names in ToImageSourceAddress.
        /// </summary>
        public const string Art = "art";
        public const string ParentArt = "parentArt";
        public const string GrandparentArt = "grandparentArt";
        public const string Duration = "duration";
        public const string TotalTime = "totalTime";
        /// <summary>
        /// Size and TotalSize are separate names, "size" and "totalSize".
        /// </summary>
        public const string Size = "size";
        public const string Bitrate = "bitrate";
        /// <summary>
        /// AudioChannels is separate from Channels further down.
        /// </summary>
        public const string AudioChannels = "audioChannels";
        public const string Width = "width"; // To and From from Roku
        public const string Height = "height"; // To and From from Roku

        // Server Specific Properties
        public const string Deferred = "deferred";
        public const string Indirect = "indirect";
        public const string Protocol = "protocol";
        public const string ProtocolVersion = "protocolVersion";
        public const string ProtocolCapabilities = "protocolCapabilities";
        public const string Protocols = "protocols";
        public const string Provides = "provides";
        /// <summary>
        /// Token, AccessToken and Query_token are three separate names: "token", "accessToken" and
        /// "queryToken".
        /// </summary>
        public const string Token = "token";
        public const string Container = "container";
        public const string VideoCodec = "videoCodec";
        public const string VideoResolution = "videoResolution";
        public const string AspectRatio = "aspectRatio";
        public const string PixelAspectRatio = "pixelAspectRatio";
        public const string Anamorphic = "anamorphic";
        public const string AudioCodec = "audioCodec";
        /// <summary>
        /// FrameRate and VideoFrameRate are separate names, "frameRate" and "videoFrameRate".
        /// </summary>
        public const string FrameRate = "frameRate";
        public const string VideoFrameRate = "videoFrameRate";
        public const string Settings = "settings";
        /// <summary>
        /// Id has the same text as PlexElements.Id.
        /// </summary>
        public const string Id = "id";
        public const string File = "file";
        public const string Search = "search";
        public const string Name = "name";
        public const string Product = "product";
        public const string Agent = "agent";
        public const string Scanner = "scanner";
        public const string Address = "address";
        public const string ServerName = "serverName";
        public const string ServerVersion = "serverVersion";
        public const string FriendlyName = "friendlyName";
        public const string Scheme = "scheme";
        public const string Host = "host";
        public const string Port = "port";
        /// <summary>
        /// Identifier, SourceIdentifier, MachineIdentifier and ClientIdentifier are four distinct
        /// names with no shared value.
        /// </summary>
        public const string Identifier = "identifier";
        public const string SourceIdentifier = "sourceIdentifier";
        public const string MachineIdentifier = "machineIdentifier";
        public const string ClientIdentifier = "clientIdentifier";
        public const string Platform = "platform";
        public const string PlatformVersion = "platformVersion";
        public const string ProductVersion = "productVersion";
        public const string LocalAddresses = "localAddresses";
        public const string AccessToken = "accessToken";
        /// <summary>
        /// PostURL holds the same text as PlexQueryParams.PostUrl; only the member names differ in
        /// case.
        /// </summary>
        public const string PostURL = "postURL";
        public const string HttpCookies = "httpCookies";
        public const string UserAgent = "userAgent";
        public const string Owned = "owned";
        /// <summary>
        /// Banner is the last of the three default image names in
        /// ExtensionMethods.ToImageSourceAddress.
        /// </summary>
        public const string Banner = "banner";
        public const string Theme = "theme";

        // Header Specific Properties
        public const string ParentTheme = "parentTheme";
        public const string GrandparentTheme = "grandparentTheme";
        public const string SourceTitle = "sourceTitle";
        public const string Recommender = "recommender";

        public const string OptimizedForStreaming = "optimizedForStreaming";
        public const string Has64BitOffsets = "has64BitOffsets";
        public const string RatingKey = "ratingKey";

        public const string RecommendationsPlaylistId = "recommendationsPlaylistId";
        public const string Installed = "installed";
        public const string Header = "header";
        public const string Message = "message";

        // UIs
        public const string Local = "local";

        // MediaItemProperties
        public const string ViewCount = "viewCount";
        public const string ViewOffset = "viewOffset";
        public const string Guid = "guid";

        // Extras
        public const string Url = "url";
        public const string Prompt = "prompt";

        // Cast/Crew
        public const string Role = "role";

        // SectionProperties
        public const string MixedParents = "mixedParents";

        public const string GrandparentStudio = "grandparentStudio";
        public const string GrandparentContentRating = "grandparentContentRating";

        public const string Version = "version";
        /// <summary>
        /// Selected is the name "selected", while PlexValues.Selected is the value "1".
        /// </summary>
        public const string Selected = "selected";

        public const string Language = "language";
        public const string StreamType = "streamType";

        public const string Code = "code";

        /// <summary>
        /// Code and Status are separate names, "code" and "status". PlexElements.Status is the
        /// capitalized "Status".
        /// </summary>
        public const string Status = "status";
        public const string Active = "active";

        public const string Plan = "plan";
        public const string TotalSize = "totalSize";
        public const string Filter = "filter";

        public const string UnviewedLeafCount = "unviewedLeafCount";
        public const string ViewStateUpdatedAt = "viewStateUpdatedAt";

        /// <summary>
        /// Used as a fall back property to <see cref="Thumb"/> when selecting an image.
        /// </summary>
        public const string AddedAt = "addedAt";

        /// <summary>
        /// MediaHeight is a separate name from Height.
        /// </summary>
        public const string MediaHeight = "mediaHeight";

        public const string FilterType = "filterType";

        public const string Boolean = "boolean";

        public const string TranscoderAudio = "transcoderAudio";
        public const string TranscoderActiveVideoSessions = "transcoderActiveVideoSessions";
        public const string Accessible = "accessible";
        public const string Exists = "exists";

        public const string Codec = "codec";
        public const string Format = "format";
        public const string Channels = "channels";

        public const string ParentKey = "parentKey";
        public const string ParentRatingKey = "parentRatingKey";
        public const string GrandparentKey = "grandparentKey";
        public const string GrandparentRatingKey = "grandparentRatingKey";

        public const string SourceIcon = "sourceIcon";
        public const string Paging = "paging";

        /// <summary>
        /// AllowMediaDeletion, Multiuser and Secondary share member names with
        /// ConnectionCapabilities flags; these are their camelCase strings.
        /// </summary>
        public const string AllowMediaDeletion = "allowMediaDeletion";
        public const string Multiuser = "multiuser";

        public const string ServerClass = "serverClass";

        public const string VideoDecision = "videoDecision";
        public const string AudioDecision = "audioDecision";
        public const string SubtitleDecision = "subtitleDecision";
        public const string Profile = "profile";

        public const string Level = "level";
        public const string Cabac = "cabac";
        public const string RefFrames = "refFrames";
        public const string HeaderStripping = "headerStripping";
        public const string HeaderCompression = "headerCompression";

        public const string BitrateMode = "bitrateMode";
        public const string BitDepth = "bitDepth";
        public const string SamplingRate = "samplingRate";

        /// <summary>
        /// Username and Email hold the same text as their PlexElements counterparts.
        /// </summary>
        public const string Username = "username";
        public const string Email = "email";

        public const string Linked = "linked";

        public const string QueueEmail = "queueEmail";

        /// <summary>
        /// Secondary has the same text as PlexValues.Secondary.
        /// </summary>
        public const string Secondary = "secondary";

        /// <summary>
        /// Location is the lowercase "location", while PlexElements.Location is "Location".
        /// </summary>
        public const string Location = "location";

        /// <summary>
        /// CommandId here and CommandID further down hold the same value, "commandID", so either
        /// constant matches the same attribute.
        /// </summary>
        public const string CommandId = "commandID";
        public const string Disconnected = "disconnected";

        public const string ContainerKey = "containerKey"; 
        public const string State = "state"; 
        public const string Time = "time";

        /// <summary>
        /// These stream values, like the play-queue values below, end in an uppercase "ID".
        /// SyncItemId, OwnerId and Id use "Id" or "id" instead.
        /// </summary>
        public const string VideoStreamId = "videoStreamID";
        public const string AudioStreamId = "audioStreamID";
        public const string SubtitleStreamId = "subtitleStreamID";

        public const string Continuing = "continuing";
        public const string Controllable = "controllable";

        public const string SeekRange = "seekRange";

        public const string Volume = "volume";
        public const string Shuffle = "shuffle";
        public const string Repeat = "repeat";

        /// <summary>
        /// DeviceClass shares its member name with the DeviceClass enum; the value is the camelCase
        /// "deviceClass".
        /// </summary>
        public const string DeviceClass = "deviceClass";

        // Transcoding
        public const string MediaIndex = "mediaIndex";
        public const string PartIndex = "partIndex";
        public const string PartCount = "partCount";

        public const string TranscodeState = "transcodeState";
        public const string TranscodeStateContext = "transcodeStateContext";
        public const string RootTitle = "rootTitle";
        public const string MetadataType = "metadataType";

        public const string Failure = "failure";
        public const string FailureCode = "failureCode";

        // Offline Sync (Primitives)
        public const string ItemsCount = "itemsCount";
        /// <summary>
        /// Five separate count names that share a pattern.
        /// </summary>
        public const string ItemsCompleteCount = "itemsCompleteCount";
        public const string ItemsSuccessfulCount = "itemsSuccessfulCount";
        public const string ItemsReadyCount = "itemsReadyCount";
        public const string ItemsDownloadedCount = "itemsDownloadedCount";

        /// <summary>
        /// VideoQuality, PhotoQuality, MaxVideoBitrate and MusicBitrate are separate names, and
        /// Bitrate and BitrateMode above are different again.
        /// </summary>
        public const string VideoQuality = "videoQuality";
        public const string MaxVideoBitrate = "maxVideoBitrate";

        public const string MusicBitrate = "musicBitrate";

        public const string PhotoQuality = "photoQuality";
        public const string PhotoResolution = "photoResolution";

        public const string SubtitleSize = "subtitleSize";
        public const string AudioBoost = "audioBoost";
        public const string DirectPlay = "directPlay";
        public const string DirectStream = "directStream";

        public const string Scope = "scope";

        public const string Value = "value";

        public const string Unwatched = "unwatched";

        public const string Uri = "uri";
        /// <summary>
        /// LibrarySectionUuid's value ends in an uppercase "UUID", while Uuid is the lowercase
        /// "uuid".
        /// </summary>
        public const string LibrarySectionUuid = "librarySectionUUID";
        public const string LibrarySectionTitle = "librarySectionTitle";
        public const string Uuid = "uuid";

        // Offline Sync (Parent)
        public const string SyncItemId = "syncItemId";
        public const string SyncId = "syncId";
        /// <summary>
        /// Synced and SyncId are separate names from SyncItemId above.
        /// </summary>
        public const string Synced = "synced";
        public const string Remaining = "remaining";
        public const string Progress = "progress";
        public const string AllowSync = "allowSync";
        public const string Offline = "offline";

        public const string HubIdentifier = "hubIdentifier";
        public const string More = "more";

        public const string PlayQueueId = "playQueueID";
        public const string PlaylistItemID = "playlistItemID";
        public const string PlayQueueVersion = "playQueueVersion";
        /// <summary>
        /// IsProtected's value is "protected", without the "Is" of the member name.
        /// </summary>
        public const string IsProtected = "protected";

        /// <summary>
        /// The member name starts lowercase, but the value has the usual camelCase form,
        /// "playQueueItemID".
        /// </summary>
        public const string playQueueItemID = "playQueueItemID";

        /// <summary>
        /// This value starts with a capital, "ContainerAddress", unlike the camelCase values around
        /// it, including ContainerKey's "containerKey".
        /// </summary>
        public const string containerAddress = "ContainerAddress";
        public const string OwnerId = "ownerId";
        public const string Presence = "presence";
        public const string Relay = "relay";
        /// <summary>
        /// Each Query_ value is "query" followed by a capitalized name. Most pair with a plain name
        /// in this class, such as Query_port with Port, but Query_Offset has no plain "offset"
        /// here.
        /// </summary>
        public const string Query_address = "queryAddress";
        public const string Query_commandID = "queryCommandID";
        public const string Query_containerKey = "queryContainerKey";
        public const string Query_key = "queryKey";
        public const string Query_machineIdentifier = "queryMachineIdentifier";
        public const string Query_Offset = "queryOffset";
        public const string Query_port = "queryPort";
        public const string Query_protocol = "queryProtocol";
        public const string Query_token = "queryToken";
        public const string Query_type = "queryType";
        /// <summary>
        /// DeviceName, Name and FriendlyName are three separate names.
        /// </summary>
        public const string DeviceName = "deviceName";
        public const string CommandID = "commandID";
        /// <summary>
        /// The member names below use irregular casing, such as Query_Subtitlestreamid, but the
        /// values keep the "StreamID" and "PlayQueueID" casing of their plain forms.
        /// </summary>
        public const string Query_Subtitlestreamid = "querySubtitleStreamID";
        public const string Query_Audiostreamid = "queryAudioStreamID";
        public const string Query_Playqueueid = "queryPlayQueueID";
        public const string Query_Shuffle = "queryShuffle";
        public const string Query_Repeat = "queryRepeat";
    }
}
