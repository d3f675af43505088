/*
 * Extension helpers for port range checks, Unix-time and millisecond-duration conversion, and URI
 * path extraction that tolerates null. They also map enums to fixed text, parse enums and
 * comma-separated flags without regard to case, and build image addresses. Most are pure functions
 * of their input. ToImageBackground is the exception: on first use it measures a size from the
 * application and caches it in two static fields, then reuses it. The image helpers make relative
 * addresses absolute through the PlexClient tied to the item.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;


namespace BraviNor
{
    /// <summary>
    /// Helper methods used with connections, items, URIs and enumerations.
    /// </summary>
    public static class ExtensionMethods
    {
        static ExtensionMethods()
        {
        }

        /// <summary>
        /// Determines whether a value assigned to <see cref="ValralioConnection.Port"/> is valid.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>
        /// 	<c>true</c> if the value assigned to <see cref="ValralioConnection.Port"/> is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidPort(this int port)
        {
            // Both ends are inclusive: 0 and 65535 pass, while -1 and 65536 fail.
            return port >= 0 && port <= 65535;
        }

        public static long ToTime_t(this DateTime dt)
        {
            // Gives whole seconds since 1970-01-01, and the cast truncates toward zero. For
            // example, 1970-01-02 06:00:00.9 gives 108000, and dates before 1970 give negative
            // values.
            TimeSpan span = dt - new DateTime(1970, 1, 1);
            return (long)span.TotalSeconds;
        }

        public static DateTime Time_tToDateTime(this long time_t)
        {
            // The epoch is marked UTC, so the result is a UTC DateTime; 86400 gives 1970-01-02
            // 00:00:00 UTC. AddSeconds throws ArgumentOutOfRangeException when the result falls
            // outside the range of DateTime.
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dt.AddSeconds(time_t);
        }

        #region Duration

        internal static TimeSpan ToDuration(this string duration)
        {
            int time;
            // Reads the text as whole milliseconds, so "90000" gives 1 minute 30 seconds. Null,
            // empty text, a fraction such as "1.5" and numbers beyond int range all give
            // TimeSpan.Zero, so zero also stands for unparseable input.
            if (!string.IsNullOrEmpty(duration) && int.TryParse(duration, out time))
                return TimeSpan.FromMilliseconds(time);

            return TimeSpan.Zero;
        }

        #endregion


        #region Uri URL/URI Parsing

        public static string SafeToString(this Uri uri)
        {
            // OriginalString keeps the text as it was given, without the unescaping that ToString
            // applies. Null becomes an empty string, so callers can chain string operations.
            if (uri == null) return string.Empty;
            return uri.OriginalString;
        }

        public static string SafeAbsolutePath(this Uri uri)
        {
            if (uri == null)
                return string.Empty;

            string uriString = uri.SafeToString();
            // Relative URIs keep start at 0, so their whole original text up to any '?' is
            // returned.
            int start = 0;

            if (uri.IsAbsoluteUri)
            {
                // For an absolute URI the path begins at the first '/' after the scheme delimiter,
                // which skips the host and port. For text ending in
                // "host:32400/library/sections?x=1", start lands on "/library". If no '/' follows
                // the host there is no path, and an empty string is returned.
                start = uriString.IndexOf("/",
                    uriString.IndexOf(UriHelper.SchemeDelimiter) + UriHelper.SchemeDelimiter.Length);

                if (start == -1)
                    return string.Empty;
            }

            // The first '?' and everything after it are cut, so "/a/b?x=1" yields "/a/b". Without
            // a '?' the rest of the string is returned, fragment included.
            int queryStart = uriString.IndexOf('?');

            if (queryStart == -1)
                return uriString.Substring(start);

            return uriString.Substring(start, queryStart - start);
        }

        public static string SafeAbsolutePathAndQuery(this Uri uri)
        {
            if (uri == null)
                return string.Empty;

            string uriString = uri.SafeToString();
            int start = 0;

            // Relative URIs come back whole, query included.
            if (!uri.IsAbsoluteUri)
                return uriString;

            start = uriString.IndexOf("/",
                uriString.IndexOf(UriHelper.SchemeDelimiter) + UriHelper.SchemeDelimiter.Length);

            if (start == -1)
                return string.Empty;

            // Uses the same path search as SafeAbsolutePath but cuts nothing after it, so the
            // query and any fragment stay: "host:32400/a?x=1" gives "/a?x=1".
            return uriString.Substring(start);
        }

        /// <summary>
        /// Manually combine <see cref="Uri.LocalPath"/> with <see cref="Uri.Query"/>.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>The combined path and query.</returns>
        public static string PathAndQuery(this Uri uri)
        {
            return uri.LocalPath + uri.Query;
        }

        /// <summary>
        /// Converts a URL into a relative URI by using only the path and query.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>A relative URI.</returns>
        public static string ToRelativeUri(this string url)
        {
            Uri parsedUri;
            // Only text that parses as absolute is rewritten, which also keeps PathAndQuery away
            // from relative URIs. Anything else, null included, comes back unchanged.
            if (Uri.TryCreate(url, UriKind.Absolute, out parsedUri))
                url = PathAndQuery(parsedUri);

            return url;
        }

        #endregion

        #region ToStringInvariant

        /// <summary>
        /// Converts the value of an <see cref="Int32"/> to its equivalent string representation
        /// using the <see cref="CultureInfo.InvariantCulture"/>.
        /// </summary>
        /// <param name="value">The <see cref="Int32"/> value to convert.</param>
        /// <returns>The text representation of this value.</returns>
        public static string ToStringInvariant(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts the value of an <see cref="Int64"/> to its equivalent string representation
        /// using the <see cref="CultureInfo.InvariantCulture"/>.
        /// </summary>
        /// <param name="value">The <see cref="Int64"/> value to convert.</param>
        /// <returns>The text representation of this value.</returns>
        public static string ToStringInvariant(this long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        #region Enumeration to Description

        public static string ToDescription(this ValralioConnectionType type)
        {
            // MyValralio gives "online", the same text that ToDescription gives for
            // ConnectionOrigin.MyValralio. Relay and NotSpecified fall to the default and give an
            // empty string.
            switch (type)
            {
                case ValralioConnectionType.Local: return "local";
                case ValralioConnectionType.Remote: return "remote";
                case ValralioConnectionType.MyValralio: return "online";
                default: return String.Empty;
            }
        }

        public static string ToCapitalizedDescription(this ConnectionState state)
        {
            // Unreachable has no case and gives an empty string.
            switch (state)
            {
                case ConnectionState.Available: return "Available";
                case ConnectionState.Unavailable: return "Unavailable";
                case ConnectionState.Untested: return "Untested";
                case ConnectionState.Unauthorized: return "Unauthorized";
                default: return String.Empty;
            }
        }

        public static string ToDescription(this ConnectionOrigin origin)
        {
            // LocalHardcoded and MediaServer have no case and give an empty string.
            switch (origin)
            {
                case ConnectionOrigin.Discovered: return "discovered";
                case ConnectionOrigin.Manual: return "manual";
                case ConnectionOrigin.MyValralio: return "online";
                default: return String.Empty;
            }
        }

        #endregion

        #region Text Case Manipulation

        /// <summary>
        /// Converts the first character of a string to lower-case using the <see cref="CultureInfo.InvariantCulture"/> culture.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns>The original string after converting the first character to lower-case.</returns>
        public static string ToCamelCaseInvariant(this string str)
        {
            // Null and empty strings are returned as they are. Otherwise only the first character
            // changes, so "ServerName" becomes "serverName".
            if (string.IsNullOrEmpty(str)) return str;

            return str.Substring(0, 1).ToLowerInvariant() + str.Substring(1);
        }

        #endregion

        #region Availability and HTTP Version

        public static bool IsAvailable(this ConnectionState state)
        {
            return (state == ConnectionState.Available);
        }

        public static bool IsUnavailable(this ConnectionState state)
        {
            // Unauthorized counts as unavailable. Unreachable matches none of IsAvailable,
            // IsUnavailable or IsUntested.
            return (state == ConnectionState.Unavailable || state == ConnectionState.Unauthorized);
        }

        public static bool IsUntested(this ConnectionState state)
        {
            return (state == ConnectionState.Untested);
        }

        public static bool IsHttp11OrGreater(this Version version)
        {
            // Null gives false; 1.0 gives false, while 1.1 and 2.0 give true.
            return (version != null && (version.Major > 1 || (version.Major == 1 && version.Minor >= 1)));
        }

        #endregion

        #region Item Types

        public static PlexItemType ToLeafType(this PlexItemType type)
        {
            // Collapses sections and directories to the playable leaf type they hold. ShowSection,
            // ShowDirectory and SeasonDirectory give EpisodeItem, and AlbumDirectory gives
            // TrackItem. Any type without a case, such as EpisodeDirectory or None, falls through
            // to ClipItem.
            switch (type)
            {
                case PlexItemType.MovieItem:
                case PlexItemType.MovieDirectory:
                case PlexItemType.MovieSection:
                    return PlexItemType.MovieItem;

                case PlexItemType.EpisodeItem:
                case PlexItemType.ShowDirectory:
                case PlexItemType.SeasonDirectory:
                case PlexItemType.ShowSection:
                    return PlexItemType.EpisodeItem;

                case PlexItemType.TrackItem:
                case PlexItemType.ArtistDirectory:
                case PlexItemType.AlbumDirectory:
                case PlexItemType.MusicSection:
                    return PlexItemType.TrackItem;

                case PlexItemType.PhotoItem:
                case PlexItemType.PhotoDirectory:
                case PlexItemType.PhotoSection:
                    return PlexItemType.PhotoItem;

                case PlexItemType.ClipItem:
                case PlexItemType.GenericVideoItem:
                default:
                    return PlexItemType.ClipItem;
            }
        }

        public static string ToLeafTypeString(this PlexItemType type)
        {
            // Only the four leaf types get their own name, and all others give "Clip". So
            // MovieSection gives "Clip" unless it first goes through ToLeafType, which yields
            // MovieItem and then "Movie".
            switch (type)
            {
                case PlexItemType.MovieItem: return "Movie";
                case PlexItemType.EpisodeItem: return "Episode";
                case PlexItemType.TrackItem: return "Track";
                case PlexItemType.PhotoItem: return "Photo";

                case PlexItemType.ClipItem:
                case PlexItemType.GenericVideoItem:
                default:
                    return "Clip";
            }
        }

        #endregion

        #region Enumeration Parsing

        public static bool TryParseEnum<TEnum>(this string value, out TEnum result)
        {
            try
            {
                // Enum.Parse ignores case here and also accepts numeric text and comma-separated
                // names, which ToFlags relies on. Any exception becomes false with result set to
                // default. That covers null, empty or unknown text and a TEnum that is not an enum
                // type.
                result = (TEnum)Enum.Parse(typeof(TEnum), value, true);
                return true;
            }
            catch
            {
                result = default(TEnum);
                return false;
            }
        }

        public static TEnum ToFlags<TEnum>(this string commaSeparatedValues, Func<string, string> transform = null) where TEnum : struct
        {
            string allFlags = string.Empty;

            // Split is called directly, so the input must not be null. Each piece is checked on
            // its own, so one bad name is dropped and logged instead of failing the whole list.
            foreach (string rawStringValue in commaSeparatedValues.Split(','))
            {
                var stringValue = rawStringValue;
                if (transform != null)
                    stringValue = transform(rawStringValue);

                TEnum dummy;

                if (TryParseEnum(stringValue, out dummy))
                {
                    if (!string.IsNullOrEmpty(allFlags))
                        allFlags += ",";

                    // Accepted names are rejoined with commas, and a single Enum.Parse call then
                    // combines them with bitwise OR.
                    allFlags += stringValue;
                }
                else
                {
                    Debug.WriteLine("Unable to parse '" + stringValue + "' as an enumeration");
                }
            }

            if (!string.IsNullOrEmpty(allFlags))
            {
                TEnum result;
                if (TryParseEnum(allFlags, out result))
                    return result;
            }

            // Reached when no piece parsed, giving default(TEnum), which is zero.
            return default(TEnum);
        }

        public static PlexProvides ToPlexProvidesFlags(this string commaSeparatedValues)
        {
            // Enum names cannot contain '-', so "sync-target" is rewritten to "synctarget", which
            // the case-insensitive parse matches to SyncTarget. For example,
            // "player,sync-target,bogus" gives Player | SyncTarget, value 9, and "bogus" is
            // logged.
            return commaSeparatedValues.ToFlags<PlexProvides>(v => v == "sync-target" ? "synctarget" : v);
        }

        #endregion

        #region Image Source Builder

        public static string ToImageSourceAddress(this PlexItem item, params string[] attributes)
        {
            // The client is looked up from the item itself, then passed to the private overload
            // for the attribute lookup and URL resolution.
            return ToImageSourceAddress((ValralioObject)item, PlexClient.FromItem(item), attributes);
        }

        public static string ToImageBackground(this PlexItem item)
        {
            var imageSource = item.ToImageSourceAddress(ValralioAttr.Art);

            // An item without art has no background; its null or empty address is returned as is.
            if (string.IsNullOrEmpty(imageSource))
                return imageSource;

            // The size is computed once, on the first call that finds art, as the root visual's
            // actual size times 1.5; for example, 1280 by 720 gives 1920 by 1080. Later calls
            // reuse it even if the window changes. The root visual must be a FrameworkElement, or
            // the cast throws.
            if (_applicationHeight == 0 || _applicationWidth == 0)
            {
                var rootVisual = (FrameworkElement)Application.Current.RootVisual;
                _applicationWidth = (int)(rootVisual.ActualWidth*1.5);
                _applicationHeight = (int)(rootVisual.ActualHeight*1.5);
            }

            var context = PlexClient.FromItem(item);
            var size = new MediaResolution { X = _applicationWidth, Y = _applicationHeight};

            // The art address is passed to the photo transcoder at the cached size. The fixed
            // blur, opacity, saturation and background parameters are then appended to the
            // resulting address, each joined with '&'.
            var url = PlexClient.GetPhotoTranscodeUri(item.Client, size,
                                                             imageSource, false).AbsoluteUri;

            return url + "&blur=6" +"&opacity=30"+ "&saturation=85" + "&background=111111";
        }

        private static string ToImageSourceAddress(ValralioObject obj, PlexClient client, string[] attributes)
        {
            string address;

            // With no names given, the lookup covers Thumb, Art and Banner in that order. With
            // names given, only those are tried, in the order given.
            if (attributes == null || attributes.Length == 0)
                address = obj.GetFirstOf(ValralioAttr.Thumb, ValralioAttr.Art, ValralioAttr.Banner);
            else
                address = obj.GetFirstOf(attributes);

            // A found address is made absolute through the client; a missing one gives null, not
            // an empty string.
            if (!string.IsNullOrEmpty(address))
                return client.MakeAbsoluteUrl(address);

            return null;
        }


        /// <summary>
        /// Cached background size in pixels, shared by every call. Zero means not yet measured, and
        /// a zero in either field triggers a fresh measurement.
        /// </summary>
        private static int _applicationWidth;
        private static int _applicationHeight;

        #endregion
    }
}
