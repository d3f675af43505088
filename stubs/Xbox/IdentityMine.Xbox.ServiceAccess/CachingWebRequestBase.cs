// Stand-in for the console framework's CachingWebRequestBase (IdentityMine.Xbox.ServiceAccess).
using System;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// A request whose successful GET responses are kept for CacheLifetime under GetCacheKey(), when
    /// CacheManager.IsEnabled. A zero lifetime or a null key turns caching off for the request.
    /// </summary>
    public abstract class CachingWebRequestBase : WebRequestBase
    {
        public TimeSpan CacheLifetime { get; set; }

        protected virtual string GetCacheKey()
        {
            return GetUrl();
        }

        internal override string GetCacheKeyIfCaching()
        {
            if (!CacheManager.IsEnabled || CacheLifetime <= TimeSpan.Zero)
                return null;

            return GetCacheKey();
        }

        internal override TimeSpan GetCacheLifetime()
        {
            return CacheLifetime;
        }
    }
}
