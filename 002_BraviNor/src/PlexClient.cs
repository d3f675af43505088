/*
 * Bundles a server's info, its active connection and a timeout into a client that issues requests
 * through DataProvider. Most request methods differ only in the ValralioMediaServerRequest they
 * build: the path, paging, posted data, HTTP method, retry prompting and cache lifetime. Static
 * helpers join paths, make absolute URLs with the connection's access token, and build photo
 * mosaic and photo transcode URLs. Factories create clients from a connection, a server, an item
 * or an access token. Write and Read serialize the three properties in one fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
  public class PlexClient : IBinarySerializable
  {
    /// <summary>
    /// HTTP method name used by SendDeleteRequestAsync.
    /// </summary>
    private const string _delete = "DELETE";
    /// <summary>
    /// Port used when an item gives none, and when photo resizing is redirected to the loopback
    /// address.
    /// </summary>
    public const int DefaultPort = 32400;

    /// <summary>
    /// Needed by the new() constraint of Read&lt;T&gt;. Properties are then filled by Read or by
    /// object initializers in the factories.
    /// </summary>
    public PlexClient()
    {

    }

    public PlexClient(ValralioServerInfo serverInfo, ValralioConnection connectionInfo)
      :
        this(serverInfo, connectionInfo, Timeouts.ClientDefault)
    {

    }

    /// <summary>
    /// Nothing is validated here. Null server info or a null connection are accepted, but the Is*
    /// properties dereference Connection.
    /// </summary>
    public PlexClient(ValralioServerInfo serverInfo, ValralioConnection connectionInfo, TimeSpan timeSpan)
    {
      ServerInfo = serverInfo;
      Connection = connectionInfo;
      Timeout = timeSpan;
    }

    public ValralioServerInfo ServerInfo
    {
      get;
      internal set;
    }

    public ValralioConnection Connection
    {
      get;
      internal set;
    }

    public TimeSpan Timeout
    {
      get;
      internal set;
    }

    public IRequestItem TestAsync(Action<IRequestBase, ValralioMediaServerResult> callback)
    {
      // A zero cache lifetime makes every reachability test hit the network. The retry prompt is
      // off because a failed probe is an expected outcome.
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, "/", false, false){CacheLifetime = TimeSpan.Zero, IsServerTest = true}, callback);
    }

    public IRequestItem GetContainerAsync(Action<IRequestBase, ValralioMediaServerResult> callback)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, "/", false, false){ CacheLifetime = TimeSpan.Zero}, callback);
    }

    public IRequestItem GetContainerAsyncNoCache(string path, Action<IRequestBase, ValralioMediaServerResult> callback, bool isPromptingRetry = true, bool includeRelated = false)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, isPromptingRetry, includeRelated) { CacheLifetime = TimeSpan.Zero }, callback);
    }

    /// <summary>
    /// start and size select a page of the container.
    /// </summary>
    public IRequestItem GetContainerAsyncNoCache(string path, Action<IRequestBase, ValralioMediaServerResult> callback, int start, int size, bool isPromptingRetry = true, bool includeRelated = false)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, start, size, isPromptingRetry, includeRelated) { CacheLifetime = TimeSpan.Zero }, callback);
    }

    public IRequestItem GetContainerAsync(string path, Action<IRequestBase, ValralioMediaServerResult> callback, bool isPromptingRetry = true, bool includeRelated = false)
    {
      // Uses the request's own default cache lifetime, unlike the NoCache variants.
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, isPromptingRetry, includeRelated), callback);
    }

    /// <summary>
    /// With cache false the reply is neither read from nor kept in the cache. Indirect media in
    /// the reply are not expanded here (PlexMedia.ResolveIndirect resolves one media at a time),
    /// so expandIndirect must be false. isPromptingRetry comes last so that this overload differs
    /// from the (path, callback, isPromptingRetry, includeRelated) one.
    /// </summary>
    public IRequestItem GetContainerAsync(string path, Action<IRequestBase, ValralioMediaServerResult> callback, bool cache, bool expandIndirect, bool isPromptingRetry = true)
    {
      if (expandIndirect)
      {
        throw new ArgumentException("Expanding indirect media is not supported.", "expandIndirect");
      }

      // Related items are never requested by this overload.
      var request = new ValralioMediaServerRequest(this, path, isPromptingRetry, false);
      if (!cache)
      {
        request.CacheLifetime = TimeSpan.Zero;
      }

      return DataProvider.RequestWeb(request, callback);
    }

    public IRequestItem GetSwitchUserAsync(string path, Action<IRequestBase, ValralioMediaServerResult> callback, bool isPromptingRetry = true, bool includeRelated = false, string friendlyName = null)
    {
      // Only whether friendlyName is non-empty matters. The request then carries the fixed name
      // "getswitchuserfromsettings", not the argument's value.
      if (!string.IsNullOrEmpty(friendlyName))
      {
        return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, isPromptingRetry, includeRelated) { FriendlyName = "getswitchuserfromsettings" }, callback);
      }
      else
      {
        return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, isPromptingRetry, includeRelated), callback);
      }
    }

    public IRequestItem GetContainerAsync(string path, Action<IRequestBase, ValralioMediaServerResult> callback, string method)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, method), callback);
    }

    public IRequestItem GetContainerAsync(string path, Dictionary<string, string> PostData, Action<IRequestBase, ValralioMediaServerResult> callback)
    {
      // Posts the data with retry prompting on, and returns a parsed media server result.
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, PostData, true), callback);
    }

    public IRequestItem GetContainerAsync(string path, int start, int size, Action<IRequestBase, ValralioMediaServerResult> callback, bool isPromptingRetry = true, bool includeRelated = false)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, start, size, isPromptingRetry, includeRelated), callback);
    }

    public IRequestItem GetContainerAsyncNonResult(string path, Dictionary<string, string> PostData, Action<IRequestBase, EmptyWebResult> callback, bool isPromptingRetry = true)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, PostData, isPromptingRetry), callback);
    }

    public IRequestItem GetAccountDataAsync(string path, Dictionary<string, string> PostData, Action<IRequestBase, WebXmlResult<AccountData>> callback)
    {
      // The response is parsed as XML into AccountData and never cached.
      return DataProvider.RequestXmlResponse(new ValralioMediaServerRequest(this, path, PostData, true){CacheLifetime = TimeSpan.Zero, FriendlyName = "SwitchUserRequest"}, callback);
    }

    public IRequestItem GetContainerAsyncNonResult(string path, Action<IRequestBase, EmptyWebResult> callback)
    {
      // Retry prompting is off and only success or failure is reported.
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, false, false), callback);
    }

    public IRequestItem SendRemoteCommandResponse(string path, string responseId, string targetClientIdentifier, Action<IRequestBase, EmptyWebResult> callback)
    {
      // No body is sent. ResponseId links this reply to the remote command being answered.
      return DataProvider.RequestWeb(new RemoteControlProxyRequest(this, path, null){TargetClientIdentifier=targetClientIdentifier, ResponseId = responseId }, callback);
    }

    public IRequestItem SendRemoteProxyTimelineRequest(string path, string data, string targetClientIdentifier, Action<IRequestBase, EmptyWebResult> callback)
    {
      return DataProvider.RequestWeb(new RemoteControlProxyRequest(this, path, data) { TargetClientIdentifier = targetClientIdentifier}, callback);
    }

    public bool IsAvailable
    {
      get
      {
        // Like the properties below, this delegates to Connection and throws
        // NullReferenceException while Connection is null, for example on a client made with the
        // parameterless constructor before Read.
        return this.Connection.IsAvailable;
      }
    }

    public bool IsSelf
    {
      get
      {
        return this.Connection.IsSelf;
      }
    }

    public bool IsMyPlex
    {
      get
      {
        return this.Connection.IsMyPlex;
      }
    }

    public bool IsLocalServer
    {
      get
      {
        return this.Connection.IsLocalServer;
      }
    }

    public bool IsRemoteServer
    {
      get
      {
        return this.Connection.IsRemoteServer;
      }
    }

    public bool IsLocalOrOwnedServer
    {
      get
      {
        return this.Connection.IsLocalOrOwnedServer;
      }
    }

    public bool IsMultiuserServer
    {
      get
      {
        return this.Connection.IsMultiuserServer;
      }
    }

    public bool IsSecondaryServer
    {
      get
      {
        return this.Connection.IsSecondaryServer;
      }
    }

    public bool HasPlayers
    {
      get
      {
        return this.Connection.HasPlayers;
      }
    }

    public static string CombinePaths(string path1, string path2)
    {
      string result;

      if (string.IsNullOrEmpty(path1))
      {
        result = path2;
      }
      else if (string.IsNullOrEmpty(path2))
      {
        result = path1;
      }
      else if (PathHasScheme(path2))
      {
        // An absolute second path replaces the first one completely.
        result = path2;
      }
      else if (path2[0] == '/')
      {
        if (!PathHasScheme(path1))
        {
          result = path2;
        }
        else
        {
          // Resolving against the base URI keeps the base URI's scheme, host and port and replaces
          // its path.
          result = new Uri(new Uri(path1), path2).AbsoluteUri;
        }
      }
      else if (path1[path1.Length - 1] != '/')
      {
        result = path1 + "/" + path2;
      }
      else
      {
        result = path1 + path2;
      }

      return result;
    }

    private static bool PathHasScheme(string path)
    {
      return path.StartsWith(Uri.UriSchemeHttp + Uri.SchemeDelimiter)
          || path.StartsWith(Uri.UriSchemeHttps + Uri.SchemeDelimiter)
          || path.StartsWith("valralio" + Uri.SchemeDelimiter);
    }

    public string MakeAbsoluteUrl(string path)
    {
      // handle urls that start with the valralio:// scheme            
      Uri tvPath;
      if (Uri.TryCreate(path, UriKind.Absolute, out tvPath)
        && tvPath.Scheme == "valralio") {

        var parser = new QueryStringParser(tvPath);

        var parameters = parser.Parameters;
        if (parameters.ContainsKey("url"))
        {
          return Uri.UnescapeDataString(parameters["url"]);
        }
      }

      // A path that is already an absolute http, https or valralio URL is kept as is by
      // CombinePaths.
      string address = CombinePaths(this.Connection.Address.AbsoluteUri, path);
            
      // add the provider's access token if necessary
      if (!string.IsNullOrEmpty(this.Connection.AccessToken))
      {
                // The token is only added for relative paths or for this server's host or
                // valralio.tv, so it is not sent to other hosts.
                if (tvPath == null || string.IsNullOrEmpty(tvPath.Host) || tvPath.Host == this.Connection.Address.Host || tvPath.Host == "valralio.tv")
        {
          // Only the appender's output is added to the address, so the token joins whatever query
          // the address already has.
          QueryStringAppender qs = new QueryStringAppender(address);
          qs["X-Valralio-Token"] = this.Connection.AccessToken;
          address += qs.ToString();
        }
      }

      return address;
    }

    public virtual void Write(BinaryWriter writer)
    {
      // The order ServerInfo, Connection, Timeout must match Read. Each object gets a presence
      // flag, so null ServerInfo round-trips as null.
      writer.Write(this.ServerInfo);
      writer.Write(this.Connection);
      writer.WriteTimeSpan(this.Timeout);
    }

    public virtual void Read(BinaryReader reader)
    {
      this.ServerInfo = reader.Read<ValralioServerInfo>();
      this.Connection = reader.Read<ValralioConnection>();
      this.Timeout = reader.ReadTimeSpan();
    }

    /// <summary>
    /// Primary servers that are not MyValralio resize their own photos; otherwise the manager picks
    /// a transcode server, and null means no resizing is possible.
    /// </summary>
    private static PlexClient ChoosePhotoTranscodeClient(PlexClient itemClient)
    {
      // Such a server resizes its own photos.
      if (!itemClient.IsSecondaryServer && !itemClient.IsMyPlex)
      {
        return itemClient;
      }

      // Prefer an owned server if we're in multiuser mode
      var transcodeServer = ValralioServerManager.Current.ChooseServerForTranscode(MediaType.Photo);
      // FromServer returns null when the chosen server has no active connection. In that case, as
      // when no server is chosen, there is no transcoder.
      var serverClient = transcodeServer == null ? null : FromServer(transcodeServer);
      if (serverClient != null) return serverClient;

      return null;
    }

    public static Uri GetCompositeUri(PlexClient itemClient, MediaResolution resolution, string path, PlexItem containerItem)
    {
      Uri url;
      // MakeAbsoluteUrl may add the access token, so the mosaic URL carries it.
      if (!Uri.TryCreate(itemClient.MakeAbsoluteUrl(path), UriKind.Absolute, out url))
      {
        return null;
      }

      string composeURLBase = url.SafeToString();
      QueryStringAppender query = new QueryStringAppender(composeURLBase);

      // resolution.X must have a value, or reading Value throws InvalidOperationException.
      int width = resolution.X.Value;
      query["width"] = resolution.X.Value.ToStringInvariant();

      query["media"] = "thumb";
      if (containerItem == null || (containerItem.Get("agent").ToLower() != "com.plexapp.agents.none"
        && containerItem.Type != PlexItemType.MusicSection && !(containerItem.Type == PlexItemType.PlayListDirectory && containerItem.Get("playlistType") == "audio")))
      {
        // Four columns, with height at three quarters of the width by integer division: width 800
        // gives height 600.
        query["cols"] = "4";
        int height = 6 * width / 8;
        query["height"] = height.ToStringInvariant();
      }
      else
      {
        // Three columns for items with no metadata agent, music sections and audio playlists:
        // width 800 gives height 2*800/3 = 533.
        query["cols"] = "3";
        int height = (2 * width / 3);
        query["height"] = height.ToStringInvariant();
      }
      query["crop"] = "top";
      // The query is appended to the same base string the appender was built from.
      var cropMosaicURL = new Uri(composeURLBase + query.ToString());

      return cropMosaicURL;
    }

    public static Uri GetPhotoTranscodeUri(PlexClient itemClient, MediaResolution resolution, string path, bool cropTop = false)
    {
      Uri url;
      if (!Uri.TryCreate(itemClient.MakeAbsoluteUrl(path), UriKind.Absolute, out url))
      {
        // Not sure what was wrong with the URL, but not our problem
        return null;
      }

      PlexClient photoClient = ChoosePhotoTranscodeClient(itemClient);
      if (photoClient == null)
      {
        // Photo transcoder is not available, direct play photo
        return url;
      }

      if (!photoClient.IsMyPlex && url.Host == photoClient.Connection.Address.Host && url.Host != "127.0.0.1")
      {
        // This is a local URL; go local for resizing ability        
        int port = photoClient.Connection.IsSecondaryServer ? url.Port : DefaultPort;

        UriBuilder hostOnly = new UriBuilder { Scheme = UriSchemes.Http, Host = "127.0.0.1", Port = port };
        url = new Uri(PlexClient.CombinePaths(hostOnly.Uri.SafeToString(), url.SafeAbsolutePathAndQuery()));
      }

      // Build the transcode path
      QueryStringBuilder query = new QueryStringBuilder();
      query["width"] = resolution.X.Value.ToStringInvariant();
      query["height"] = resolution.Y.Value.ToStringInvariant();
      query["url"] = url.SafeToString();
      // Both dimensions must have values. The source URL goes into the query as a parameter of the
      // transcode request.
      query["minSize"] = "1";

      if (cropTop)
      {
          query["crop"] = "top";
      }
      // MyValralio connections put /pms in front of the transcoder path.
      string transcodePath = ((photoClient.IsMyPlex) ? "/pms" : "") + "/photo/:/transcode";
      // MakeAbsoluteUrl adds the transcoding server's token when it has one.
      return new Uri(photoClient.MakeAbsoluteUrl(transcodePath + query.ToString()));
    }

    public static PlexClient FromConnection(ValralioConnection connection)
    {
      return FromConnection(connection, Timeouts.ClientDefault);
    }

    public static PlexClient FromConnection(ValralioConnection connection, TimeSpan timeout)
    {
      // ServerInfo stays null on clients built from a bare connection.
      return new PlexClient
      {
        Connection = connection,
        Timeout = timeout
      };
    }

    public static PlexClient FromServer(ValralioServer server)
    {
      return FromDevice(server, Timeouts.ClientDefault);
    }

    public static PlexClient FromServer(ValralioServer server, TimeSpan timeout)
    {
      return FromDevice(server, timeout);
    }

    private static PlexClient FromDevice(ValralioDevice device, TimeSpan timeout)
    {
      ValralioConnection connection = device.ActiveConnection;

      if (connection == null)
      {
        // A device with no active connection yields no client, so callers of FromServer must
        // handle null.
        return null;
      }

      return FromConnection(connection, timeout);
    }

    public static PlexClient FromItem(PlexItem item)
    {
      // The item's own client is returned unchanged unless the item describes a remote server with
      // complete details.
      PlexClient client = item.Client;

      // A missing or unparsable "local" attribute also reads as 0.
      if (item.Get<int>("local") == 0)
      {
        int port = item.Get<int>("port");

        if (port == 0)
        {
          port = DefaultPort;
        }

        string id = item.Get("machineIdentifier");
        string name = item.Get("serverName");
        string host = item.Get("host");

        if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(host))
        {
          string token = item.Get("accessToken");
          // Having a token marks the connection as MyValralio.
          ValralioConnectionType type = string.IsNullOrEmpty(token) ? ValralioConnectionType.NotSpecified : ValralioConnectionType.MyValralio;
          ValralioConnection connection = ValralioConnection.FromAddress(host, port, type, token);

          if (connection != null)
          {
            string serverVersion = item.Get("serverVersion");
            // new Version throws on a malformed version string.
            Version parsedServerVersion = string.IsNullOrEmpty(serverVersion) ? null : new Version(serverVersion);

            ValralioServerInfo serverInfo = new ValralioServerInfo
            {
              Id = id,
              Name = name,
              Version = parsedServerVersion
            };

            // Keeps the timeout of the item's original client, so item.Client must not be null on
            // this path.
            client = new PlexClient(serverInfo, connection, client.Timeout);
          }
        }
      }

      return client;
    }

    public static PlexClient FromMyPlexAccessToken(string token)
    {
      return FromMyPlexAccessToken(token, Timeouts.ClientDefault);
    }

    public static PlexClient FromMyPlexAccessToken(string token, TimeSpan timeout)
    {
      // Uses an empty GUID as a fixed id for the MyValralio service.
      return new PlexClient(new ValralioServerInfo { Id = Guid.Empty.ToString(), Name = "MyValralio" }, new ValralioConnection { AccessToken = token, Address = new Uri(Environment.GetEnvironmentVariable("VALRALIO_SERVICE_URL") ?? "https://valralio.tv/"), Type = ValralioConnectionType.MyValralio }, timeout);
    }

    public void PingTranscode(string address, Action<IRequestBase, EmptyWebResult> callback)
    {
      // The returned request item is discarded, so the ping cannot be cancelled through this
      // method.
      DataProvider.RequestWeb(new ValralioMediaServerPingRequest(this, address), callback);
    }

    /// <summary>
    /// An action (watched state, rating, report) is always sent, never answered from the cache.
    /// </summary>
    public IRequestItem SendRequestAsync(string path, Action<IRequestBase, EmptyWebResult> callback)
    {
      // Retry prompting is on and related items are off.
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, true, false) { CacheLifetime = TimeSpan.Zero }, callback);
    }

    public IRequestItem SendDeleteRequestAsync(string path, Action<IRequestBase, EmptyWebResult> callback)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, _delete), callback);
    }

    public IRequestItem SendCustomRequestAsync(string path, string method, Action<IRequestBase, EmptyWebResult> callback)
    {
      return DataProvider.RequestWeb(new ValralioMediaServerRequest(this, path, method), callback);
    }

    public IRequestItem SelectedStreams(ValralioPart part, string audioStreamId, string captionStreamId, Action<IRequestBase, EmptyWebResult> callback)
    {
      // Sends the chosen audio and caption stream ids for the part.
      return DataProvider.RequestWeb(new ValralioSelectStreamsRequest(this, part, audioStreamId, captionStreamId), callback);
    }
  }
}
