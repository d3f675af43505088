/*
 * Base for web requests sent to Plex services. It builds on the caching request base and adds the
 * same set of X-Plex identification headers to every request. Subclasses choose the URL, cache key
 * and HTTP method.
 */
using System;
using System.Net;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    public abstract class ValralioWebRequestBase : CachingWebRequestBase
    {
        /// <summary>
        /// This property is separate from the WebRequest's own Method, which ModifyRequest
        /// overrides set directly.
        /// </summary>
        public String Method { get; set; }
 
        /// <summary>
        /// Overrides should call this first, as AccountInfoRequest does, and then make their own
        /// changes. Any header set by the subclass before calling the base would be overwritten by
        /// these values.
        /// </summary>
        protected override void ModifyRequest(WebRequest request)
        {
            request.Headers["X-Plex-Client-Capabilities"] = PlexDefaultHttpHeaders.XPlexClientCapabilities;
            request.Headers["X-Plex-Client-Identifier"] = PlexDefaultHttpHeaders.XPlexClientIdentifier;
            request.Headers["X-Plex-Client-Platform"] = PlexDefaultHttpHeaders.XPlexClientPlatform;
            request.Headers["X-Plex-Device"] = PlexDefaultHttpHeaders.XPlexDevice;
            request.Headers["X-Plex-Device-Name"] = PlexDefaultHttpHeaders.XPlexDeviceName;
            request.Headers["X-Plex-Platform"] = PlexDefaultHttpHeaders.XPlexPlatform;
            request.Headers["X-Plex-Platform-Version"] = PlexDefaultHttpHeaders.XPlexPlatformVersion;
            request.Headers["X-Plex-Product"] = PlexDefaultHttpHeaders.XPlexProduct;
            request.Headers["X-Plex-Provides"] = PlexDefaultHttpHeaders.XPlexProvides;
            request.Headers["X-Plex-Version"] = PlexDefaultHttpHeaders.XPlexVersion;
        }
    }
}
