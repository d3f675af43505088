// Stand-in for the console framework's response cache (IdentityMine.Xbox.ServiceAccess).
using System;
using System.Collections.Generic;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// Keeps successful response bodies by cache key until their lifetime ends, or until a
    /// request that changes the server succeeds. Nothing is cached or read while IsEnabled is false.
    /// </summary>
    public static class CacheManager
    {
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public static bool IsEnabled { get; set; }

        internal static BufferedWebResponse Get(string key)
        {
            lock (_entries)
            {
                Entry entry;
                if (!_entries.TryGetValue(key, out entry))
                    return null;

                if (entry.Expires <= DateTime.UtcNow)
                {
                    _entries.Remove(key);
                    return null;
                }

                return entry.Response;
            }
        }

        internal static void Put(string key, TimeSpan lifetime, BufferedWebResponse response)
        {
            lock (_entries)
            {
                _entries[key] = new Entry { Expires = DateTime.UtcNow + lifetime, Response = response };
            }
        }

        internal static void Clear()
        {
            lock (_entries)
            {
                _entries.Clear();
            }
        }

        private class Entry
        {
            public DateTime Expires;
            public BufferedWebResponse Response;
        }
    }
}
