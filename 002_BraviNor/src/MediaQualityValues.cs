/*
 * Converts between a 0–100 quality number, a music bitrate and the MediaQuality levels. Both
 * converters use descending threshold checks.
 */
using System.Xml.Serialization;

namespace BraviNor
{
	public static class MediaQualityValues
	{
		/// <summary>
		/// The boundaries are inclusive. For example, 80 gives High, 99 or more gives Highest, and
		/// anything under 49, negatives included, gives Low.
		/// </summary>
		public static MediaQuality MediaQualityFromInt(int quality)
		{
			if(quality >= 99)
			{
				return MediaQuality.Highest;
			}
			if(quality >= 74)
			{
				return MediaQuality.High;
			}
			if(quality >= 49)
			{
				return MediaQuality.Medium;
			}		 
			return MediaQuality.Low;			
		}

		/// <summary>
		/// The boundaries are strict. For example, 192 gives High, not Highest, while 193 gives
		/// Highest.
		/// </summary>
		public static MediaQuality MediaQualityFromMusicBitrate(int bitrate)
		{
			if(bitrate > 192)
			{
				return MediaQuality.Highest;
			}
			if(bitrate > 128)
			{
				return MediaQuality.High;
			}
			if(bitrate > 96)
			{
				return MediaQuality.Medium;
			}		 
			return MediaQuality.Low;			
		}

		/// <summary>
		/// These values convert back to the same level through MediaQualityFromMusicBitrate:
		/// 320→Highest, 192→High, 128→Medium and 96→Low. Any other enum value falls to 96.
		/// </summary>
		public static int MusicBitrateFromMediaQuality(MediaQuality quality)
		{
			switch(quality)
			{
			case MediaQuality.Highest:
				return 320;

			case MediaQuality.High:
				return 192;

			case MediaQuality.Medium:
				return 128;

			default:
				return 96;
			}
		}
	}
}
