/*
 * Keeps the app's user settings as a typed key/value store with defaults, and saves them to and
 * loads them from a binary stream. The constructor registers setting keys in prefs, each with its
 * value type and default, and every registration points at the one shared local dictionary. That
 * dictionary holds only the values that were set or read back. The typed properties go through
 * Get, which returns the stored value or the registered default, and through Set, which stores the
 * value and raises SaveRequested so the owner can call Write. Read loads a stream produced by
 * Write and then runs Initialize, which reserves a block of remote control command ids and makes
 * sure a device name is stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BraviNor;
using System.IO;
using System.Reflection;

namespace Valralio
{
	public class Preferences
	{
        /// <summary>
        /// Sentinel registered as the default for SyncCurrentUserId, returned until a real id is
        /// stored.
        /// </summary>
        public const long InvalidUserId = -1L;
		/// <summary>
		/// Shared instance, built when the type is first used, so the device-name suffix and all
		/// registrations are in place before any Read.
		/// </summary>
		public static readonly Preferences Current = new Preferences();


		/// <summary>
		/// Untyped base so that prefs can hold preferences of any value type. Properties is the
		/// dictionary the value is looked up in, and the constructor gives every entry the same
		/// local dictionary.
		/// </summary>
		private abstract class Preference
		{
			public Dictionary<string, object> Properties { get; set; }
		}

		/// <summary>
		/// Adds the typed default. Get casts an entry to Preference&lt;T&gt;, so the T used when
		/// reading must be exactly the registered T; for example, Get&lt;int&gt; on the long-typed
		/// RemoteControlCurrentCommandId throws InvalidCastException.
		/// </summary>
		private class Preference<T> : Preference
		{
			public T DefaultValue { get; set; }

			public T GetValue(string key)
			{
				// Unboxes the stored value and throws KeyNotFoundException when the key was never
				// set or read, whereas Get falls back to DefaultValue.
				return (T)this.Properties[key];
			}
		}

        
		/// <summary>
		/// Key strings used both for lookups and as the keys that Write saves. The stored key is
		/// the string value, not the constant name, and some differ (ActAsSecondaryServer is stored
		/// under a Sync-prefixed key), so changing a string leaves values saved under the old one
		/// unread.
		/// </summary>
		public static class Names
		{
			public const string DeviceUuid = "DeviceUuid";
			public const string DeviceName = "DeviceName";
			public const string EnableDirectPlay = "EnableDirectPlay";
			public const string EnableDirectStream = "EnableDirectStream";
			public const string PreferHigherQualityTranscodesOverDirectPlay = "PreferHigherQualityTranscodesOverDirectPlay";
            public const string EnableDirectPlayForMpegVideo = "EnableDirectPlayForMpegVideo";
			public const string AlwaysKeepDisplayOn = "AlwaysKeepDisplayOn";
			public const string LogFileTraceLevel = "LogFileTraceLevel";
			public const string VideoQuality = "VideoQuality";
			public const string VideoQualityCellular = "VideoQualityCellular";
			public const string MusicTranscodeBitrate = "MusicTranscodeBitrate";
			public const string VideoTranscodeProtocol = "VideoTranscodeProtocol";
			public const string SubtitleSize = "SubtitleSize";
			public const string AudioBoost = "AudioBoost";
			public const string AdvancedVideoControls = "AdvancedVideoControls";
			public const string TranscodeIncompatibleSubtitles = "TranscodeIncompatibleSubtitles";
			public const string RemoteControlFriendlyInterface = "RemoteControlFriendlyInterface";
			public const string AutoHideMouseCursor = "AutoHideMouseCursor";
			public const string NowPlayingShuffle = "NowPlayingShuffle";
			public const string NowPlayingRepeat = "NowPlayingRepeat";
			public const string NowPlayingRepeatOne = "NowPlayingRepeatOne";
			public const string NowPlayingPlaylistShuffleSeed = "NowPlayingPlaylistShuffleSeed";
			public const string NowPlayingTrackIndex = "NowPlayingTrackIndex";
			public const string NowPlayingTrackProgress = "NowPlayingTrackProgress";
			public const string EnableSharedSearch = "EnableSharedSearch";
			public const string EnableChannelSearch = "EnableChannelSearch";
			public const string UseBandwidthConservativelyOverMeteredNetworks = "UseBandwidthConservativelyOverMeteredNetworks";
			public const string ActAsSecondaryServer = "SyncActAsSecondaryServer";
			public const string ListenForRemoteControlCommands = "ListenForRemoteControlCommands";
			public const string RemoteControlCurrentCommandId = "RemoteControlCurrentCommandId";
			public const string EnableThemeMusic = "EnableThemeMusic";
			public const string ThemeMusicVolume = "ThemeMusicVolume";
			public const string VideoPlayerVolume = "VideoPlayerVolume";
			public const string MusicPlayerVolume = "MusicPlayerVolume";
			public const string DisplayMainPageOnDeck = "DisplayMainPageOnDeck";
			public const string DisplayMainPageLibrary = "DisplayMainPageLibrary";
			public const string DisplayMainPageChannels = "DisplayMainPageChannels";
			public const string DisplayMainPageRecentlyAdded = "DisplayMainPageRecentlyAdded";
			public const string DisplayMainPageQueue = "DisplayMainPageQueue";
			public const string DisplayMainPageRecommended = "DisplayMainPageRecommended";
			public const string DisplayMainPageShared = "DisplayOnMainPageShared";
			public const string QueueDefaultFilter = "QueueDefaultFilter";
			public const string RecommendedDefaultFilter = "RecommendedDefaultFilter";
			public const string RateReminder = "RateReminder";
			public const string RateReminderLaunchCount="RateReminderLaunchCount";
			public const string RateReminderLaunchDate = "RateReminderLaunchDate";
			public const string NavigateLibrarySectionsDirectly = "NavigateLibrarySectionsDirectly";
			public const string RemoteControlPlayItems = "RemoteControlPlayItems";
			public const string ShowFirstRunWizard = "ShowFirstRunWizard";
			public const string ShowBackgroundArt = "ShowBackgroundArt";
			public const string SyncStorageLimit = "SyncStorageLimit";
			public const string SyncCachedUsedDiskSpace = "SyncCachedUsedDiskSpace";
			public const string SyncUseCellularData = "SyncUseCellularData";
			public const string SyncDefaultVideoQuality = "SyncDefaultVideoQuality";
			public const string SyncDefaultMusicBitrate = "SyncDefaultMusicBitrate";
			public const string SyncDefaultPhotoQuality = "SyncDefaultPhotoQuality";
			public const string SyncPreferSyncedContentForPlayback = "SyncPreferSyncedContentForPlayback";
			public const string SyncWhenAppStarts = "SyncWhenAppStarts";
			public const string SyncWhenItemsReadyOnServer = "SyncWhenItemsReadyOnServer";
			internal const string PreviousVersion = "PreviousVersion";
            public const string SyncCurrentUserId = "SyncCurrentUserId";
            public const string SyncCurrentUsername = "SyncCurrentUsername";
            public const string SyncLastSyncOperationMetadataFailed = "SyncLastSyncOperationMetadataFailed";
            public const string SyncLastSyncOperationDiskFull = "SyncLastSyncOperationDiskFull";
            public const string SyncLastSyncOperationCancelled = "SyncLastSyncOperationCancelled";

			/// <summary>
			/// The keys from here down are not registered in the constructor, so passing one to
			/// Get, Set or Delete throws KeyNotFoundException at the prefs lookup until it is added
			/// there.
			/// </summary>
			internal const string VideoQualityLocal = "VideoQualityLocal";
			internal const string VideoQualityRemote = "VideoQualityRemote";
			internal const string VideoQuality3G = "VideoQuality3G";
            internal const string ServerManagerState = "ServerManagerState";
            internal const string DefaultVideoPlaybackOption = "DefaultVideoPlaybackOption";

            internal const string ActivePlayerIdentifier = "ActivePlayerIdentifier";
            internal const string ActivePlayerName = "ActivePlayerName";
            internal const string ActivePlayerHost = "ActivePlayerHost";
            internal const string ActivePlayerPort = "ActivePlayerPort";
            internal const string ActivePlayerProtocol = "ActivePlayerProtocol";
            internal const string LocalVideoResolutionDirect = "LocalVideoResolutionDirect";
            internal const string LocalVideoResolutionTranscode = "LocalVideoResolution";
            internal const string LocalVideoQuality = "LocalVideoQuality";
            internal const string RemoteVideoResolutionDirect = "RemoteVideoResolutionDirect";
            internal const string RemoteVideoResolutionTranscode = "RemoteVideoResolution";
            internal const string RemoteVideoQuality = "RemoteVideoQuality";
            internal const string CellularVideoResolutionDirect = "CellularVideoResolutionDirect";
            internal const string CellularVideoResolutionTranscode = "CellularVideoResolution";
            internal const string CellularVideoQuality = "CellularVideoQuality";
            internal const string StartupDiscoverWhenNoActiveServer = "StartupDiscoverWhenNoActiveServer";
            internal const string StartupTestActiveServer = "StartupTestActiveServer";
			internal const string EnableSeekWrapperForDirectPlay = "EnableSeekWrapperForDirectPlay";
        }

		/// <summary>
		/// Maps each key to its type and default; it is filled in the constructor and only read
		/// after that.
		/// </summary>
		private Dictionary<string, Preference> prefs = new Dictionary<string, Preference>();
		/// <summary>
		/// Holds the values actually set or loaded, and it is the whole content that Write saves. A
		/// missing key means the registered default applies, so defaults themselves are never
		/// written.
		/// </summary>
		private Dictionary<string, object> local = new Dictionary<string, object>();

		/// <summary>
		/// Raised synchronously on the calling thread by every Set and every successful Delete;
		/// subscribers are expected to persist, for example by calling Write.
		/// </summary>
		public event EventHandler SaveRequested = null;

		/// <summary>
		/// Field initializers such as _deviceName and the default quality fields run before this
		/// body, even though they are declared lower in the class, so their values are ready here.
		/// </summary>
		public Preferences()
		{
			try
			{
				// Milliseconds since local midnight give a short per-launch suffix. For example,
				// 00:01:40 gives 100000, which is 255S in base 36, so the name becomes the default
				// name followed by (255S). Any exception leaves the name without a suffix.
				var now = DateTime.Now;
				var today = new DateTime(now.Year, now.Month, now.Day);
				var uptime = (long)(DateTime.Now - today).TotalMilliseconds;

				_deviceName = _deviceName + " (" + DecimalToAnyBaseNumber(uptime, 36) + ")";
			}
			catch 
			{
			}

			// prefs.Add throws ArgumentException on a duplicate key, so each name can be
			// registered only once. The default's type here fixes the T that every accessor for
			// that key must use.
			prefs.Add(Names.DeviceUuid, new Preference<string>() { Properties = local, DefaultValue = string.Empty });
			prefs.Add(Names.DeviceName, new Preference<string>() { Properties = local, DefaultValue = _deviceName });
			prefs.Add(Names.EnableDirectPlay, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.EnableDirectStream, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.PreferHigherQualityTranscodesOverDirectPlay, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.EnableDirectPlayForMpegVideo, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.AlwaysKeepDisplayOn, new Preference<bool>() { Properties = local, DefaultValue = false });
			// Enum settings are registered as int defaults, which matches how their properties
			// store them and lets Write tag them as INT.
			prefs.Add(Names.LogFileTraceLevel, new Preference<int>() { Properties = local, DefaultValue = (int)ValralioEventLevel.Off });
			prefs.Add(Names.VideoQuality, new Preference<int>() { Properties = local, DefaultValue = (int)defaultVideoQuality });
			prefs.Add(Names.VideoQualityCellular, new Preference<int>() { Properties = local, DefaultValue = (int)defaultVideoQualityCellular });
			prefs.Add(Names.MusicTranscodeBitrate, new Preference<int>() { Properties = local, DefaultValue = (int)defaultMusicTranscodeBitrate });
			prefs.Add(Names.VideoTranscodeProtocol, new Preference<int>() { Properties = local, DefaultValue = (int)ValralioProtocol.ValralioTranscodeProtocolHTTP });
			// int? preferences default to null; a null value is written under the INT? tag and
			// read back as null.
			prefs.Add(Names.SubtitleSize, new Preference<int?>() { Properties = local, DefaultValue = null });
			prefs.Add(Names.AudioBoost, new Preference<int?>() { Properties = local, DefaultValue = null });
			prefs.Add(Names.AdvancedVideoControls, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.TranscodeIncompatibleSubtitles, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.RemoteControlFriendlyInterface, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.AutoHideMouseCursor, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.NowPlayingShuffle, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.NowPlayingRepeat, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.NowPlayingRepeatOne, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.NowPlayingPlaylistShuffleSeed, new Preference<int>() { Properties = local, DefaultValue = 0 });
			prefs.Add(Names.NowPlayingTrackIndex, new Preference<int>() { Properties = local, DefaultValue = 0 });
			prefs.Add(Names.NowPlayingTrackProgress, new Preference<double>() { Properties = local, DefaultValue = 0.0 });
			prefs.Add(Names.EnableSharedSearch, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.EnableChannelSearch, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.UseBandwidthConservativelyOverMeteredNetworks, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.ActAsSecondaryServer, new Preference<bool>() { Properties = local, DefaultValue = false });
            prefs.Add(Names.ListenForRemoteControlCommands, new Preference<bool>() { Properties = local, DefaultValue = false });
            // The default is a random non-negative int, widened to long and drawn once per
            // construction. It applies only when nothing is stored, and Initialize then adds 100
            // to it and stores the result.
            prefs.Add(Names.RemoteControlCurrentCommandId, new Preference<long>() { Properties = local, DefaultValue = new Random(Environment.TickCount).Next() });
			prefs.Add(Names.EnableThemeMusic, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.ThemeMusicVolume, new Preference<int>() { Properties = local, DefaultValue = 20 });
			prefs.Add(Names.VideoPlayerVolume, new Preference<int>() { Properties = local, DefaultValue = 100 });
			prefs.Add(Names.MusicPlayerVolume, new Preference<double>() { Properties = local, DefaultValue = 100.0 });
			prefs.Add(Names.DisplayMainPageOnDeck, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.DisplayMainPageLibrary, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.DisplayMainPageChannels, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.DisplayMainPageRecentlyAdded, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.DisplayMainPageQueue, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.DisplayMainPageRecommended, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.DisplayMainPageShared, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.QueueDefaultFilter, new Preference<int>() { Properties = local, DefaultValue = (int)ItemWatchedStatusFilter.Unwatched });
			prefs.Add(Names.RecommendedDefaultFilter, new Preference<int>() { Properties = local, DefaultValue = (int)ItemWatchedStatusFilter.Unwatched });
			prefs.Add(Names.RateReminder, new Preference<int>() { Properties = local, DefaultValue = (int)RateReminder.Later });
			prefs.Add(Names.RateReminderLaunchCount, new Preference<int>() { Properties = local, DefaultValue = 0 });
			prefs.Add(Names.RateReminderLaunchDate, new Preference<string>() { Properties = local, DefaultValue = string.Empty });
			prefs.Add(Names.NavigateLibrarySectionsDirectly, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.RemoteControlPlayItems, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.ShowFirstRunWizard, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.ShowBackgroundArt, new Preference<bool>() { Properties = local, DefaultValue = true });
			// 4 GiB is 4,294,967,296 bytes, which is one more than a uint can hold, so this
			// setting is a ulong and is written under the ULONG tag.
			prefs.Add(Names.SyncStorageLimit, new Preference<ulong>() { Properties = local, DefaultValue = 1024UL * 1024UL * 1024UL * 4 }); // 4 GB
			prefs.Add(Names.SyncCachedUsedDiskSpace, new Preference<long>() { Properties = local, DefaultValue = -1 });
			prefs.Add(Names.SyncUseCellularData, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.SyncDefaultVideoQuality, new Preference<int>() { Properties = local, DefaultValue = (int)VideoQualitySetting.Q2Mbps720p });
			prefs.Add(Names.SyncDefaultMusicBitrate, new Preference<int>() { Properties = local, DefaultValue = 128 });
			prefs.Add(Names.SyncDefaultPhotoQuality, new Preference<int>() { Properties = local, DefaultValue = 49 });
			prefs.Add(Names.SyncPreferSyncedContentForPlayback, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.SyncWhenAppStarts, new Preference<bool>() { Properties = local, DefaultValue = false });
			prefs.Add(Names.SyncWhenItemsReadyOnServer, new Preference<bool>() { Properties = local, DefaultValue = true });
			prefs.Add(Names.PreviousVersion, new Preference<string>() { Properties = local, DefaultValue = string.Empty });
            prefs.Add(Names.SyncCurrentUserId, new Preference<long>() { Properties = local, DefaultValue = InvalidUserId });
            prefs.Add(Names.SyncCurrentUsername, new Preference<string>() { Properties = local, DefaultValue = string.Empty });
            prefs.Add(Names.SyncLastSyncOperationMetadataFailed, new Preference<bool>() { Properties = local, DefaultValue = false });
            prefs.Add(Names.SyncLastSyncOperationDiskFull, new Preference<bool>() { Properties = local, DefaultValue = false });
            prefs.Add(Names.SyncLastSyncOperationCancelled, new Preference<bool>() { Properties = local, DefaultValue = false });
		}

        /// <summary>
        /// Converts a long to text in the given radix, most significant digit first, using the
        /// digits in chars. Digits come from repeated division starting at the low end; they are
        /// written into a 64-slot buffer from index 63 downwards, and the filled tail is then
        /// copied out. Example in base 36: 100 % 36 = 28 puts S at slot 63, and 100 / 36 = 2 puts 2
        /// at slot 62, giving 2S. A radix outside 2..36 throws ArgumentException, and 0 returns
        /// "0".
        /// </summary>
        private static string DecimalToAnyBaseNumber(long decimalNumber, int radix)
        {
            if (radix < 2 || radix > chars.Length)
            {
                throw new ArgumentException("The radix must be >= 2 and <= " + chars.Length.ToString());
            }

            if (decimalNumber == 0)
            {
                return "0";
            }

            // 64 slots cover the longest possible output, which is base 2 of a 63-bit magnitude.
            int index = 63;
            // The sign is handled separately and prefixed at the end. Math.Abs throws
            // OverflowException for long.MinValue.
            long actualNumber = Math.Abs(decimalNumber);
            char[] charArray = new char[64];

            while (actualNumber != 0)
            {
                var remainder = (int)(actualNumber % radix);
                charArray[index--] = chars[remainder];
                actualNumber /= radix;
            }

            // index now points one slot below the first digit, so the digits start at index + 1
            // and there are 63 - index of them.
            string result = new String(charArray, index + 1, 63 - index);
            if (decimalNumber < 0)
                result = "-" + result;

            return result;
        }


		/// <summary>
		/// Number of command ids handed out between writebacks; Initialize reserves exactly this
		/// many on each load.
		/// </summary>
		private const int RemoteControlCurrentCommandIdWritebackFrequency = 100;
		/// <summary>
		/// Used both as the registered default and as the fallback when the stored setting has no
		/// entry in VideoQuality.Qualities.
		/// </summary>
		private VideoQualitySetting defaultVideoQuality = VideoQualitySetting.Q4Mbps720p;
		private VideoQualitySetting defaultVideoQualityCellular = VideoQualitySetting.Q320Kbps240p;
		private int defaultMusicTranscodeBitrate = 192;
		private string _deviceName = "Xbox 360";
		/// <summary>
		/// Live counter behind GetNextRemoteControlCommandId; it stays 0 until Initialize runs at
		/// the end of Read.
		/// </summary>
		private long currentRemoteControlId;

		/// <summary>
		/// Runs after Read has loaded the stored values. It raises the stored command id by the
		/// writeback frequency and saves it at once, so ids issued after a restart start above any
		/// id issued before, provided the save was persisted. Example: a stored 1400 means at most
		/// 1499 was issued, and the counter restarts at 1500, so the next id is 1501.
		/// </summary>
		private void Initialize()
		{
            // The compound assignment reads the property, adds 100, writes the sum back through
            // Set (raising SaveRequested) and also assigns it to the counter.
            currentRemoteControlId = RemoteControlCurrentCommandId += RemoteControlCurrentCommandIdWritebackFrequency;
			// Checks local directly because the getter would return the suffixed default and hide
			// that nothing is stored. SetDeviceName also pushes the name into the shared default
			// HTTP header value.
			if (!local.ContainsKey(Preferences.Names.DeviceName))
				SetDeviceName(_deviceName);
		}

		/// <summary>
		/// Loads entries in the layout Write produces: a header string, an entry count, then for
		/// each entry the key, a type tag and the value. A stream with a different header is
		/// ignored, and Initialize is then skipped. Entries overwrite matching keys in local
		/// without clearing the others, keys not registered in prefs are still kept and later
		/// written back, and an unknown tag throws after the earlier entries have already been
		/// applied.
		/// </summary>
		public void Read(BinaryReader reader)
		{
			if (reader.ReadString() != "PRFS")
				return;

			var count = reader.ReadInt32();

			for (int i = 0; i < count; i++ )
			{
				var key = reader.ReadString();
				object value = null;

				var type = reader.ReadString();
				switch (type)
				{
					case "INT":
						value = reader.ReadInt32();
						break;
					case "LONG":
						value = reader.ReadInt64();
						break;
					case "BOOL":
						value = reader.ReadBoolean();
						break;
					case "STRING":
						value = reader.ReadString();
						break;
					case "INT?":
						// A flag says whether an int follows. Boxing the nullable yields either a
						// boxed int or null, and Get<int?> accepts both.
						int? x = default(int?);
						if (reader.ReadBoolean())
						{
							x = reader.ReadInt32();
						}
						value = x;
						break;
					case "DOUBLE":
						value = reader.ReadDouble();
						break;
					case "ULONG":
						value = reader.ReadUInt64();
						break;
					default:
						throw new InvalidOperationException("Unsupported property value type!");
				}

				// Indexer assignment replaces any existing value, so a key repeated in the stream
				// keeps its last value.
				this.local[key] = value;
			}

			// Runs only after all entries are in local, so Initialize sees the stored id and
			// device name rather than the defaults.
			Initialize();
		}

		/// <summary>
		/// Writes local in the layout Read expects; values never set are not written and come from
		/// the constructor's defaults on the next run. The type checks run in order, so a boxed
		/// int? that has a value matches the INT branch and is read back as a plain int. The INT?
		/// branch is reached only by null values, including a null string, which Read restores as
		/// null.
		/// </summary>
		public void Write(BinaryWriter writer)
		{
			writer.Write("PRFS");
			// The count is written before the loop, and Dictionary enumeration throws
			// InvalidOperationException if local is modified during the loop.
			writer.Write(local.Count);

			foreach (var kvp in local)
			{
				writer.Write(kvp.Key);

				if (kvp.Value is int)
				{
					writer.Write("INT");
					writer.Write((int)kvp.Value);
				}
				else if (kvp.Value is long)
				{
					writer.Write("LONG");
					writer.Write((long)kvp.Value);
				}
				else if (kvp.Value is bool)
				{
					writer.Write("BOOL");
					writer.Write((bool)kvp.Value);
				}
				else if (kvp.Value is string)
				{
					writer.Write("STRING");
					writer.Write((string)kvp.Value);
				}
				else if (kvp.Value is int? || kvp.Value == null)
				{
					writer.Write("INT?");
					var value = (int?)kvp.Value;
					writer.Write(value.HasValue);
					if (value.HasValue)
					{
						writer.Write(value.Value);
					}
				}
				else if (kvp.Value is double)
				{
					writer.Write("DOUBLE");
					writer.Write((double)kvp.Value);
				}
				else if (kvp.Value is ulong)
				{
					writer.Write("ULONG");
					writer.Write((ulong)kvp.Value);
				}
				else
				{
					// Any other type, such as a float, stops the write partway, after earlier
					// entries are already in the stream.
					throw new InvalidOperationException("Unsupported property value type!");
				}
			}
		}

		public Version Version
		{
			get
			{
				return getVersion();
			}
		}

		private Version getVersion()
		{
			Version v = new Version("1.0.0.0");
			string fullName = Assembly.GetCallingAssembly().FullName;
			string[] strArr = fullName.Split(',');
			if (strArr.Length > 0)
			{
				foreach (string item in strArr)
				{
					if (item.ToLower().Contains("version"))
					{
						var r = item.Split('=');
						if (r.Length > 0)
						{
							v = new Version(r[1]);
						}
					}
				}
			}
			return v;
		}

		/// <summary>
		/// Created lazily: a missing or empty value produces a new GUID, which is stored through
		/// Set and so requests a save. The second check inside lock(this) makes a caller that
		/// waited on the lock reuse the id another caller just stored instead of creating a second
		/// one.
		/// </summary>
		public string DeviceUuid
		{
			get
			{
				var v = this.Get<string>(Preferences.Names.DeviceUuid);
				if (string.IsNullOrEmpty(v))
				{
					lock (this)
					{
						v = this.Get<string>(Preferences.Names.DeviceUuid);
						if (string.IsNullOrEmpty(v))
						{
							// Format N gives 32 hex digits with no hyphens or braces.
							v = Guid.NewGuid().ToString("N");
							this.Set<string>(Preferences.Names.DeviceUuid, v);
						}
					}
				}
				return v;
			}
		}

		/// <summary>
		/// Returns the stored name, or the constructor's suffixed default when none has been
		/// stored.
		/// </summary>
		public string GetDeviceName()
		{
			return this.Get<string>(Preferences.Names.DeviceName);
		}

		/// <summary>
		/// Null or empty names are ignored, leaving both the stored name and the header value
		/// unchanged.
		/// </summary>
		public void SetDeviceName(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				this.Set<string>(Preferences.Names.DeviceName, value);
				PlexDefaultHttpHeaders.XPlexDeviceName = value;
			}
		}

		private string GetDefaultDeviceNameAsync()
        {
            return string.Empty;
        }

		public bool EnableDirectPlay
		{
			get
			{
				return this.Get<bool>(Preferences.Names.EnableDirectPlay);
			}

			set
			{
				this.Set<bool>(Preferences.Names.EnableDirectPlay, value);
			}
		}

		public bool EnableDirectStream
		{
			get
			{
				return this.Get<bool>(Preferences.Names.EnableDirectStream);
			}

			set
			{
				this.Set<bool>(Preferences.Names.EnableDirectStream, value);
			}
		}

		public bool PreferHigherQualityTranscodesOverDirectPlay
		{
			get
			{
				return this.Get<bool>(Preferences.Names.PreferHigherQualityTranscodesOverDirectPlay);
			}

			set
			{
				this.Set<bool>(Preferences.Names.PreferHigherQualityTranscodesOverDirectPlay, value);
			}
		}

		public bool EnableDirectPlayForMpegVideo
		{
			get
			{
				return this.Get<bool>(Preferences.Names.EnableDirectPlayForMpegVideo);
			}
			set
			{
				this.Set<bool>(Preferences.Names.EnableDirectPlayForMpegVideo, value);
			}
		}

		public bool AlwaysKeepDisplayOn
		{
			get
			{
				return this.Get<bool>(Preferences.Names.AlwaysKeepDisplayOn);
			}

			set
			{
				this.Set<bool>(Preferences.Names.AlwaysKeepDisplayOn, value);
			}
		}

		/// <summary>
		/// Stored as an int; the cast back to the enum does not check that the number is a defined
		/// member.
		/// </summary>
		public ValralioEventLevel LogFileTraceLevel
		{
			get
			{
				return (ValralioEventLevel)this.Get<int>(Preferences.Names.LogFileTraceLevel);
			}

			set
			{
				this.Set<int>(Preferences.Names.LogFileTraceLevel, (int)value);
			}
		}

		/// <summary>
		/// Gets and sets the current setting for video quality
		/// </summary>
		public VideoQualitySetting VideoQuality
		{
			get
			{
				return (VideoQualitySetting)this.Get<int>(Preferences.Names.VideoQuality);
			}
			set
			{
				this.Set<int>(Preferences.Names.VideoQuality, (int)value);
			}
		}

        /// <summary>
        /// Maps the stored setting through VideoQuality.Qualities. A stored number with no entry
        /// falls back to the entry for defaultVideoQuality, and that entry must exist or the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public VideoQuality GetVideoQuality()
		{
			VideoQuality result;
            // Valralio.VideoQuality is fully qualified because, inside this class, VideoQuality
            // alone names the property.
            if (Valralio.VideoQuality.Qualities.TryGetValue(VideoQuality, out result))
            {
                return result;
            }

            return Valralio.VideoQuality.Qualities[defaultVideoQuality];
		}

        public VideoQualitySetting VideoQualityCellular
        {
            get
            {
                return (VideoQualitySetting)this.Get<int>(Preferences.Names.VideoQualityCellular);
            }
            set
            {
                this.Set<int>(Preferences.Names.VideoQualityCellular, (int)value);
            }
        }

        public VideoQuality GetVideoQualityCellular()
        {
            VideoQuality result;
            if (Valralio.VideoQuality.Qualities.TryGetValue(VideoQualityCellular, out result))
            {
                return result;
            }

            return Valralio.VideoQuality.Qualities[defaultVideoQualityCellular];
        }

        /// <summary>
        /// Only Cellular selects the cellular setting; every other location value uses the main
        /// setting.
        /// </summary>
        public VideoQuality GetVideoQuality(MediaNetworkLocation location)
        {
            switch (location)
            {
                case MediaNetworkLocation.Cellular:
                    return GetVideoQualityCellular();
                default:
                    return GetVideoQuality();
            }
        }

        public int MusicTranscodeBitrate
        {
            get
            {
                return this.Get<int>(Preferences.Names.MusicTranscodeBitrate);
            }

            set
            {
                this.Set<int>(Preferences.Names.MusicTranscodeBitrate, value);
            }
        }

        public BraviNor.ValralioProtocol VideoTranscodeProtocol
        {
            get
            {
                return (BraviNor.ValralioProtocol)this.Get<int>(Preferences.Names.VideoTranscodeProtocol);
            }

            set
            {
                this.Set<int>(Preferences.Names.VideoTranscodeProtocol, (int)value);
            }
        }

        /// <summary>
        /// Null is both the registered default and a valid stored value. Setting null stores a null
        /// entry rather than removing the key, so Get returns null either way.
        /// </summary>
        public int? SubtitleSize
        {
            get
            {
                return this.Get<int?>(Preferences.Names.SubtitleSize);
            }

            set
            {
                this.Set<int?>(Preferences.Names.SubtitleSize, value);
            }
        }

        public int? AudioBoost
        {
            get
            {
                return this.Get<int?>(Preferences.Names.AudioBoost);
            }

            set
            {
                this.Set<int?>(Preferences.Names.AudioBoost, value);
            }
        }

        public bool AdvancedVideoControls
        {
            get
            {
                return this.Get<bool>(Preferences.Names.AdvancedVideoControls);
            }

            set
            {
                this.Set<bool>(Preferences.Names.AdvancedVideoControls, value);
            }
        }

        public bool TranscodeIncompatibleSubtitles
        {
            get
            {
                return this.Get<bool>(Preferences.Names.TranscodeIncompatibleSubtitles);
            }

            set
            {
                this.Set<bool>(Preferences.Names.TranscodeIncompatibleSubtitles, value);
            }
        }

        public bool RemoteControlFriendlyInterface
        {
            get
            {
                return this.Get<bool>(Preferences.Names.RemoteControlFriendlyInterface);
            }

            set
            {
                this.Set<bool>(Preferences.Names.RemoteControlFriendlyInterface, value);
            }
        }

        public bool AutoHideMouseCursor
        {
            get
            {
                return this.Get<bool>(Preferences.Names.AutoHideMouseCursor);
            }

            set
            {
                this.Set<bool>(Preferences.Names.AutoHideMouseCursor, value);
            }
        }

        public bool NowPlayingShuffle
        {
            get
            {
                return this.Get<bool>(Preferences.Names.NowPlayingShuffle);
            }

            set
            {
                this.Set<bool>(Preferences.Names.NowPlayingShuffle, value);
            }
        }

        public bool NowPlayingRepeat
        {
            get
            {
                return this.Get<bool>(Preferences.Names.NowPlayingRepeat);
            }

            set
            {
                this.Set<bool>(Preferences.Names.NowPlayingRepeat, value);
            }
        }

        public bool NowPlayingRepeatOne
        {
            get
            {
                return this.Get<bool>(Preferences.Names.NowPlayingRepeatOne);
            }

            set
            {
                this.Set<bool>(Preferences.Names.NowPlayingRepeatOne, value);
            }
        }

        /// <summary>
        /// Repeat is checked first, so when both flags are set the result is All, not One.
        /// </summary>
        public RepeatType NowPlayingRepeatType
        {
            get
            {
                if (NowPlayingRepeat)
                    return RepeatType.All;
 
                if (NowPlayingRepeatOne)
                    return RepeatType.One;
                
                return RepeatType.None;
            }
        }

        public int NowPlayingPlaylistShuffleSeed
        {
            get
            {
                return this.Get<int>(Preferences.Names.NowPlayingPlaylistShuffleSeed);
            }

            set
            {
                this.Set<int>(Preferences.Names.NowPlayingPlaylistShuffleSeed, value);
            }
        }

        public int NowPlayingTrackIndex
        {
            get
            {
                return this.Get<int>(Preferences.Names.NowPlayingTrackIndex);
            }

            set
            {
                this.Set<int>(Preferences.Names.NowPlayingTrackIndex, value);
            }
        }

        public double NowPlayingTrackProgress
        {
            get
            {
                return this.Get<double>(Preferences.Names.NowPlayingTrackProgress);
            }

            set
            {
                this.Set<double>(Preferences.Names.NowPlayingTrackProgress, value);
            }
        }

        public bool EnableSharedSearch
        {
            get
            {
                return this.Get<bool>(Preferences.Names.EnableSharedSearch);
            }

            set
            {
                this.Set<bool>(Preferences.Names.EnableSharedSearch, value);
            }
        }

        public bool EnableChannelSearch
        {
            get
            {
                return this.Get<bool>(Preferences.Names.EnableChannelSearch);
            }

            set
            {
                this.Set<bool>(Preferences.Names.EnableChannelSearch, value);
            }
        }

        public bool UseBandwidthConservativelyOverMeteredNetworks
        {
            get
            {
                return this.Get<bool>(Preferences.Names.UseBandwidthConservativelyOverMeteredNetworks);
            }

            set
            {
                this.Set<bool>(Preferences.Names.UseBandwidthConservativelyOverMeteredNetworks, value);
            }
        }

        public bool ActAsSecondaryServer
        {
            get
            {
                return this.Get<bool>(Preferences.Names.ActAsSecondaryServer);
            }

            set
            {
                this.Set<bool>(Preferences.Names.ActAsSecondaryServer, value);
            }
        }

		public bool ListenForRemoteControlCommands
		{
			get
			{
				return this.Get<bool>(Preferences.Names.ListenForRemoteControlCommands);
			}

			set
			{
				this.Set<bool>(Preferences.Names.ListenForRemoteControlCommands, value);
			}
		}

		/// <summary>
		/// Each write requests a save, which is why GetNextRemoteControlCommandId writes this only
		/// once per block of ids.
		/// </summary>
		public long RemoteControlCurrentCommandId
		{
			get
			{
				return this.Get<long>(Preferences.Names.RemoteControlCurrentCommandId);
			}

			set
			{
				this.Set<long>(Preferences.Names.RemoteControlCurrentCommandId, value);
			}
		}

		/// <summary>
		/// Interlocked.Increment gives concurrent callers distinct ids. Only multiples of 100 are
		/// stored: for example, a counter at 1399 returns 1400, which is saved, while 1401 to 1499
		/// are not. Initialize adds 100 on the next load to step past those unsaved ids.
		/// </summary>
		public long GetNextRemoteControlCommandId()
		{
			var id = Interlocked.Increment(ref currentRemoteControlId);

			// Only write back periodically so that every increment doesn't request a save.
			if (id % RemoteControlCurrentCommandIdWritebackFrequency == 0)
			RemoteControlCurrentCommandId = id;

			return id;
		}

        public bool EnableThemeMusic
        {
            get
            {
                return this.Get<bool>(Preferences.Names.EnableThemeMusic);
            }

            set
            {
                this.Set<bool>(Preferences.Names.EnableThemeMusic, value);
            }
        }

        public int ThemeMusicVolume
        {
            get
            {
                return this.Get<int>(Preferences.Names.ThemeMusicVolume);
            }

            set
            {
                this.Set<int>(Preferences.Names.ThemeMusicVolume, value);
            }
        }

        public int VideoPlayerVolume
        {
            get
            {
                return this.Get<int>(Preferences.Names.VideoPlayerVolume);
            }

            set
            {
                this.Set<int>(Preferences.Names.VideoPlayerVolume, value);
            }
        }

        /// <summary>
        /// Held as a double while VideoPlayerVolume is an int, so the Get type differs between the
        /// two volume settings.
        /// </summary>
        public double MusicPlayerVolume
        {
            get
            {
                return this.Get<double>(Preferences.Names.MusicPlayerVolume);
            }

            set
            {
                this.Set<double>(Preferences.Names.MusicPlayerVolume, value);
            }
        }

        public bool DisplayMainPageOnDeck
        {
            get
            {
                return this.Get<bool>(Preferences.Names.DisplayMainPageOnDeck);
            }

            set
            {
                this.Set<bool>(Preferences.Names.DisplayMainPageOnDeck, value);
            }
        }

        public bool DisplayMainPageLibrary
        {
            get
            {
                return this.Get<bool>(Preferences.Names.DisplayMainPageLibrary);
            }

            set
            {
                this.Set<bool>(Preferences.Names.DisplayMainPageLibrary, value);
            }
        }

        public bool DisplayMainPageChannels
        {
            get
            {
                return this.Get<bool>(Preferences.Names.DisplayMainPageChannels);
            }

            set
            {
                this.Set<bool>(Preferences.Names.DisplayMainPageChannels, value);
            }
        }

        public bool DisplayMainPageRecentlyAdded
        {
            get
            {
                return this.Get<bool>(Preferences.Names.DisplayMainPageRecentlyAdded);
            }

            set
            {
                this.Set<bool>(Preferences.Names.DisplayMainPageRecentlyAdded, value);
            }
        }

        public bool DisplayMainPageQueue
        {
            get
            {
                return this.Get<bool>(Preferences.Names.DisplayMainPageQueue);
            }

            set
            {
                this.Set<bool>(Preferences.Names.DisplayMainPageQueue, value);
            }
        }

        public bool DisplayMainPageRecommended
        {
            get
            {
                return this.Get<bool>(Preferences.Names.DisplayMainPageRecommended);
            }

            set
            {
                this.Set<bool>(Preferences.Names.DisplayMainPageRecommended, value);
            }
        }

        public bool DisplayMainPageShared
        {
            get
            {
                return this.Get<bool>(Preferences.Names.DisplayMainPageShared);
            }

            set
            {
                this.Set<bool>(Preferences.Names.DisplayMainPageShared, value);
            }
        }

        /// <summary>
        /// Stored as an int like the other enum settings, and cast back without a range check.
        /// </summary>
        public ItemWatchedStatusFilter QueueDefaultFilter
        {
            get
            {
                return (ItemWatchedStatusFilter)this.Get<int>(Preferences.Names.QueueDefaultFilter);
            }

            set
            {
                this.Set<int>(Preferences.Names.QueueDefaultFilter, (int)value);
            }
        }

        public ItemWatchedStatusFilter RecommendedDefaultFilter
        {
            get
            {
                return (ItemWatchedStatusFilter)this.Get<int>(Preferences.Names.RecommendedDefaultFilter);
            }
            set
            {
                this.Set<int>(Preferences.Names.RecommendedDefaultFilter, (int)value);
            }
        }

        public RateReminder RateReminder
        {
            get
            {
                return (RateReminder)this.Get<int>(Preferences.Names.RateReminder);
            }

            set
            {
                this.Set<int>(Preferences.Names.RateReminder, (int)value);
            }
        }

        public int RateReminderLaunchCount
		{
			get
			{
                return this.Get<int>(Preferences.Names.RateReminderLaunchCount);
			}

			set
			{
                this.Set<int>(Preferences.Names.RateReminderLaunchCount, value);
			}
		}

        /// <summary>
        /// Stored as a string in invariant-culture format and parsed back with the same culture; an
        /// empty, missing or unparsable string gives DateTime.MinValue. That format keeps whole
        /// seconds and no Kind, so a value read back has its fractional seconds dropped and its
        /// Kind set to Unspecified.
        /// </summary>
        public DateTime RateReminderLaunchDate
        {
            get
            {
                string dateStr = this.Get<string>(Preferences.Names.RateReminderLaunchDate);
                DateTime parsedDate;
                if(!String.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
                {
                    return parsedDate;
                }

                return DateTime.MinValue;
            }

            set
            {
                // Using the invariant culture here, as the getter's TryParse does, keeps the round
                // trip independent of the device's regional settings.
                string dateStr = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                this.Set<string>(Preferences.Names.RateReminderLaunchDate, dateStr);
            }
        }

        public bool NavigateLibrarySectionsDirectly
        {
            get
            {
                return this.Get<bool>(Preferences.Names.NavigateLibrarySectionsDirectly);
            }

            set
            {
                this.Set<bool>(Preferences.Names.NavigateLibrarySectionsDirectly, value);
            }
        }

        public bool RemoteControlPlayItems
		{
			get
			{
                return this.Get<bool>(Preferences.Names.RemoteControlPlayItems);
			}

			set
			{
                this.Set<bool>(Preferences.Names.RemoteControlPlayItems, value);
			}
		}

        /// <summary>
        /// Gets and sets the status message on whether to show first run wizard.
        /// </summary>
        /// <value>On TRUE, the app will try to display the first run wizard, otherwise skip it.</value>
        public bool ShowFirstRunWizard
        {
            get
            {
                return this.Get<bool>(Preferences.Names.ShowFirstRunWizard);
            }

            set
            {
                this.Set<bool>(Preferences.Names.ShowFirstRunWizard, value);
            }
        }

        public bool ShowBackgroundArt
        {
            get
            {
                return this.Get<bool>(Preferences.Names.ShowBackgroundArt);
            }
            set
            {
                this.Set<bool>(Preferences.Names.ShowBackgroundArt, value);
            }
        }
	
        #region Background Sync

        public ulong SyncStorageLimit
        {
            get
            {
                return this.Get<ulong>(Preferences.Names.SyncStorageLimit);
            }
            set
            {
                this.Set<ulong>(Preferences.Names.SyncStorageLimit, value);
            }
        }

        public long SyncCachedUsedDiskSpace
        {
            get
            {
                return this.Get<long>(Preferences.Names.SyncCachedUsedDiskSpace);
            }
            set
            {
                this.Set<long>(Preferences.Names.SyncCachedUsedDiskSpace, value);
            }
        }

        public bool SyncUseCellularData
        {
            get
            {
                return this.Get<bool>(Preferences.Names.SyncUseCellularData);
            }
            set
            {
                this.Set<bool>(Preferences.Names.SyncUseCellularData, value);
            }
        }

        public int SyncDefaultVideoQuality
        {
            get
            {
                return this.Get<int>(Preferences.Names.SyncDefaultVideoQuality);
            }
            set
            {
                this.Set<int>(Preferences.Names.SyncDefaultVideoQuality, value);
            }
        }

        public int SyncDefaultMusicBitrate
        {
            get
            {
                return this.Get<int>(Preferences.Names.SyncDefaultMusicBitrate);
            }
            set
            {
                this.Set<int>(Preferences.Names.SyncDefaultMusicBitrate, value);
            }
        }

        public int SyncDefaultPhotoQuality
        {
            get
            {
                return this.Get<int>(Preferences.Names.SyncDefaultPhotoQuality);
            }
            set
            {
                this.Set<int>(Preferences.Names.SyncDefaultPhotoQuality, value);
            }
        }

        public bool SyncPreferSyncedContentForPlayback
        {
            get
            {
                return this.Get<bool>(Preferences.Names.SyncPreferSyncedContentForPlayback);
            }
            set
            {
                this.Set<bool>(Preferences.Names.SyncPreferSyncedContentForPlayback, value);
            }
        }

        public bool SyncWhenAppStarts
        {
            get
            {
                return this.Get<bool>(Preferences.Names.SyncWhenAppStarts);
            }
            set
            {
                this.Set<bool>(Preferences.Names.SyncWhenAppStarts, value);
            }
        }

        public bool SyncWhenItemsReadyOnServer
        {
            get
            {
                return this.Get<bool>(Preferences.Names.SyncWhenItemsReadyOnServer);
            }
            set
            {
                this.Set<bool>(Preferences.Names.SyncWhenItemsReadyOnServer, value);
            }
        }

        /// <summary>
        /// Returns InvalidUserId (-1) until a user id is stored.
        /// </summary>
        public long SyncCurrentUserId
        {
            get
            {
                return this.Get<long>(Preferences.Names.SyncCurrentUserId);
            }
            set
            {
                this.Set<long>(Preferences.Names.SyncCurrentUserId, value);
            }
        }

        public string SyncCurrentUsername
        {
            get
            {
                return this.Get<string>(Preferences.Names.SyncCurrentUsername);
            }
            set
            {
                this.Set<string>(Preferences.Names.SyncCurrentUsername, value);
            }
        }

        public bool SyncLastSyncOperationMetadataFailed
        {
            get
            {
                return this.Get<bool>(Preferences.Names.SyncLastSyncOperationMetadataFailed);
            }
            set
            {
                this.Set<bool>(Preferences.Names.SyncLastSyncOperationMetadataFailed, value);
            }
        }

        public bool SyncLastSyncOperationDiskFull
        {
            get
            {
                return this.Get<bool>(Preferences.Names.SyncLastSyncOperationDiskFull);
            }
            set
            {
                this.Set<bool>(Preferences.Names.SyncLastSyncOperationDiskFull, value);
            }
        }

        public bool SyncLastSyncOperationCancelled
        {
            get
            {
                return this.Get<bool>(Preferences.Names.SyncLastSyncOperationCancelled);
            }
            set
            {
                this.Set<bool>(Preferences.Names.SyncLastSyncOperationCancelled, value);
            }
        }

        #endregion

	    /// <summary>
	    /// Digit set for DecimalToAnyBaseNumber; its length, 36, is the largest radix accepted.
	    /// </summary>
	    private const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

	    /// <summary>
	    /// Falls back in three steps: the stored string parsed as a MediaResolution, then the
	    /// registered default parsed, then Resolution480p. The prefs lookup and the cast require
	    /// the key to be registered as a string preference.
	    /// </summary>
	    private MediaResolution GetResolution(string key)
		{
			var value = this.Get<string>(key);

			MediaResolution result;
			if(MediaResolution.TryParse(value, out result))
			{
				return result;
			}

			var pref = (Preference<string>)prefs[key];
			if(MediaResolution.TryParse(pref.DefaultValue, out result))
			{
				return result;
			}

			return MediaResolution.Resolution480p;
		}

		/// <summary>
		/// Stores the ToString text so that GetResolution can parse it back with
		/// MediaResolution.TryParse.
		/// </summary>
		private void SetResolution(string key, MediaResolution resolution)
		{
			this.Set<string>(key, resolution.ToString());
		}

		/// <summary>
		/// Does two lookups: prefs gives the registered Preference&lt;T&gt; and its dictionary, and
		/// that dictionary gives the value, with DefaultValue used when the key is absent. A
		/// missing registration throws KeyNotFoundException, and a mismatched T throws
		/// InvalidCastException.
		/// </summary>
		private T Get<T>(string key)
		{
			var pref = (Preference<T>)prefs[key];
			T temp;
			if (this.TryGet(pref.Properties, key, out temp))
			{
				return temp;
			}

			return pref.DefaultValue;
		}

		private bool TryGet<T>(Dictionary<string, object> properties, string key, out T prop)
		{
			object value;
			if (properties.TryGetValue(key, out value))
			{
				// Unboxing requires the stored type to match T (or, for a nullable T, its
				// underlying type or null). A value that Read stored under a different tag, such
				// as INT for a long key, throws InvalidCastException here.
				prop = (T)value;
				return true;
			}

			prop = default(T);
			return false;
		}

		/// <summary>
		/// Writes into the registered preference's dictionary and requests a save on every call,
		/// even when the value is unchanged.
		/// </summary>
		private void Set<T>(string key, T value)
		{
			prefs[key].Properties[key] = value;
			RequestSave();
		}

		/// <summary>
		/// Removing a key makes Get return the registered default again; a save is requested only
		/// when something was actually removed.
		/// </summary>
		private bool Delete(string key)
		{
			return TryDelete(prefs[key].Properties, key);
		}

		private bool TryDelete(Dictionary<string, object> properties, string key)
		{
			var deleted = properties.Remove(key);
			if (deleted)
			{
				RequestSave();
			}

			return deleted;
		}

		private void RequestSave()
		{
			// Copies the delegate to a local first, so a handler removed on another thread between
			// the null check and the call cannot leave a null to invoke.
			var handlers = this.SaveRequested;
			if (handlers != null)
			{
				handlers(this, EventArgs.Empty);
			}
		}
	}
}
