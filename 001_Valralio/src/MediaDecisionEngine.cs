/*
 * Decides how a Plex item should be played: played as-is, direct-streamed (remuxed) or transcoded,
 * and which of its media versions to use. The constructor fixes the network location and preferred
 * video quality once, and the decision methods below all read them. ChooseMediaAsync turns each
 * accessible media into a MediaChoice through AnalyzeMedia, which runs CanDirectPlayPart and then
 * CanDirectPlay for every part and records remux guesses through SetRemuxInfo. Choices are ranked
 * with CompareMediaChoices and ComparePartDecisions, where a higher rank means a better choice.
 * ChoosePartPlaybackQuality then turns one part decision into playback settings drawn from
 * preferences.
 */
using IdentityMine.Xbox.ServiceAccess.Helpers;
using BraviNor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Valralio {
	/// <summary>
	/// Explains why a part cannot be played as-is. The overall reason is fixed at construction.
	/// SetRemuxInfo fills the per-stream remux guesses, and it sets a per-stream reason only when
	/// the matching guess is false.
	/// </summary>
	public class MediaTranscodeInfo {
		public string TranscodeReason { get; private set; }

		public bool RemuxVideoGuess { get; set; }
		public string TranscodeVideoReason { get; set; }

		public bool RemuxAudioGuess { get; set; }
		public string TranscodeAudioReason { get; set; }

		public MediaTranscodeInfo(string transcodeReason) {
			TranscodeReason = transcodeReason;
		}
	}

	/// <summary>
	/// Holds the playback outcome for one part. AnalyzeMedia builds it, GetConservativeQuality may
	/// overwrite it, and ComparePartDecisions ranks it.
	/// </summary>
	public class PartDecision {
		public ValralioPart Part { get; set; }
		public int PartIndex { get; set; }

		public bool DirectPlay { get; set; }
		public ValralioProtocol DirectPlayProtocol { get; set; }

		public MediaResolution Resolution { get; set; }

		public MediaNetworkLocation NetworkLocation { get; set; }
		public ValralioProtocol TranscodeProtocol { get; set; }
		public MediaTranscodeInfo TranscodeInfo { get; set; }
		public bool UseLocalProxy { get; set; }

		public PartDecision(ValralioPart part, int index) {
			this.Part = part;
			this.PartIndex = index;

			// The value -1 marks that no transcode protocol is chosen; AnalyzeMedia stores the
			// same value for parts that are played as-is.
			this.TranscodeProtocol = (ValralioProtocol)(-1);
			this.Resolution = new MediaResolution();
			this.DirectPlayProtocol = ValralioProtocol.http;
		}
	}

	/// <summary>
	/// Holds one media version with a decision for each of its parts, in part order.
	/// </summary>
	public class MediaChoice {
		public PlexMedia Media { get; set; }
		public int MediaIndex { get; set; }

		public List<PartDecision> Parts { get; set; }

		/// <summary>
		/// The lowest-ranked part after sorting with ComparePartDecisions, or null when the media
		/// has no parts; whole media are ranked by this part alone.
		/// </summary>
		internal PartDecision WorstPart { get; set; }

		public MediaChoice(PlexMedia media, int mediaIndex) {
			this.Media = media;
			this.MediaIndex = mediaIndex;
			this.Parts = new List<PartDecision>();
		}
	}

	public class MediaDecisionEngine {
		public ForceMediaDecision ForceMediaDecision { get; set; }

		private PlexItem item;
		/// <summary>
		/// Assigned only when the item is a video item; the resolution checks and comparisons below
		/// read its Resolution.
		/// </summary>
		private VideoQuality videoQuality;
		private MediaNetworkLocation location;
		private bool _shouldSkipCaptions;
		private bool _disableDirectStream;
		private string _session;

		/// <summary>
		/// Checked in order by CanDirectPlay for video parts. A part can be played as-is when one
		/// profile lists its container and codecs. The mpegts entry counts only if
		/// EnableDirectPlayForMpegVideo is on.
		/// </summary>
		private static readonly List<DirectPlayProfile> VideoProfiles = new List<DirectPlayProfile> {
			new DirectPlayProfile {
				Containers = new List<string> { "mp4" },
				VideoCodecs = new List<string> { "h264" },
				AudioCodecs = new List<string> { "aac", "mp3", "pcm" }
			},

			new DirectPlayProfile {
				Containers = new List<string> { "mpegts" },
				VideoCodecs = new List<string> { "h264" },
				AudioCodecs = new List<string> { "aac", "mp3", "mp2", "pcm" },
				RequiresMediaCenterPack = true
			},

			new DirectPlayProfile {
				Containers = new List<string> { "asf" },
				VideoCodecs = new List<string> { "vc1", "wmv3", "wmv2" },
				AudioCodecs = new List<string> { "wmav2", "wmapro", "wmavoice" }
			}
		};

		/// <summary>
		/// Profiles for non-video parts. They list no video codecs, so only the container and the
		/// audio codec are matched.
		/// </summary>
		private static readonly List<DirectPlayProfile> MusicProfiles = new List<DirectPlayProfile> {
			new DirectPlayProfile {
				Containers = new List<string> { "asf" },
				AudioCodecs = new List<string> { "wmav2", "wmapro", "wmavoice" }
			},

			new DirectPlayProfile {
				Containers = new List<string> { "mp4" },
				AudioCodecs = new List<string> { "aac" }
			},

			new DirectPlayProfile {
				Containers = new List<string> { "mp3" },
				AudioCodecs = new List<string> { "mp3" }
			}
		};

		private static readonly List<string> KnownSitesRequiringForceAcceptByteRanges = new List<string> {
			"www.dailyshow.com", "www.thedailyshow.com", "www.colbertnation.com", "twit.tv"
		};

		/// <summary>
		/// Matched against the "identifier" property of the item's container; a match forces a
		/// transcode in CanDirectPlayPart.
		/// </summary>
		private static readonly List<string> ForcedTranscodeChannels = new List<string> {
			"com.plexapp.plugins.nbc"
		};

		/// <summary>
		/// The location is read once here and reused for every decision this engine makes, so a new
		/// engine is needed if the location changes.
		/// </summary>
		public MediaDecisionEngine(PlexItem item, bool shouldSkipCaptions, bool disableDirectStream, string session) {
			this.item = item;
			this._shouldSkipCaptions = shouldSkipCaptions;
			this._disableDirectStream = disableDirectStream;
			this._session = session;
			this.location = this.item.GetMediaLocation();
			LoggerHelper.Info("[" + this.GetType().Name + "] - Using " + this.location + " location");

			if (item.IsVideoItem) {
				this.videoQuality = Preferences.Current.GetVideoQuality(this.location);
			}
		}

		public PlexItem Item {
			get {
				return this.item;
			}
		}

		/// <summary>
		/// The callback runs on the calling thread before this method returns. It receives null
		/// when the item has no media or when every media is known to be inaccessible.
		/// </summary>
		public void ChooseMediaAsync(Action<MediaChoice> callback) {
			List<MediaChoice> choices = new List<MediaChoice>();
			for (int i = 0; i < this.item.Media.Count; i++) {
				PlexMedia media = this.item.Media[i];

				// Don't play media that we know is inaccessible
				if (media.IsAccessibilityKnown && !media.IsAccessible) {
					continue;
				}
				MediaChoice choice = this.ToChoice(media, i);
				choices.Add(choice);
			}

			// for online video, choose best quality, otherwise choose first
			MediaChoice bestChoice = null;
			// Locally synced items take the first accessible media in list order. Other items take
			// the highest-ranked media, which is last because the sort puts the worst first.
			if (item.IsLocallySyncedItem()) {
				if (choices != null && choices.Count > 0) {
					bestChoice = choices.First();
				}
			} else {
				choices.Sort(this.CompareMediaChoices);

				if (choices != null && choices.Count > 0) {
					bestChoice = choices.Last();
				}
			}

			callback(bestChoice);
		}

		/// <summary>
		/// The behavior is fixed to Normal here, so GetNormalQuality produces the result.
		/// </summary>
		public PartPlaybackQuality ChoosePartPlaybackQuality(PartDecision decision) {
			PlexItem item = decision.Part.Parent.Parent;
			BraviNor.PlexClient client = BraviNor.PlexClient.FromItem(item);

			NetworkBehavior behavior = NetworkBehavior.Normal;

			NetworkBehavior usingBehavior = behavior;

			switch (usingBehavior) {
				case NetworkBehavior.Normal:
					return GetNormalQuality(decision);

				case NetworkBehavior.Conservative:
					return GetConservativeQuality(decision);
			}

			return null;
		}

		/// <summary>
		/// Starts from preference-based settings. Only video parts that will not be played as-is
		/// get the target resolution, bitrate and quality id from the user's quality for the item's
		/// location.
		/// </summary>
		private PartPlaybackQuality GetNormalQuality(PartDecision decision) {
			PartPlaybackQuality quality = new PartPlaybackQuality {
				Decision = decision,
				Play = true,
				SkipSubtitles = this._shouldSkipCaptions,
				Session = this._session,
				Settings = this.MediaSettingsFromPreferences()
			};

			if (!decision.DirectPlay && decision.Part.IsVideo) {
				MediaNetworkLocation location = decision.Part.Parent.Parent.GetMediaLocation();
				VideoQuality userQuality = Preferences.Current.GetVideoQuality(location);

				// set target resolution based on the item we want to play
				quality.Settings.VideoResolution = decision.Resolution;

				// set video bitrate and id of video resolution
				quality.Settings.MaxVideoBitrate = userQuality.Bitrate;
				quality.Settings.VideoQuality = userQuality.Quality;

				// The constructor's disableDirectStream flag overrides the DirectStream
				// preference, but only for these transcoded video parts.
				if (this._disableDirectStream) {
					quality.Settings.DirectStream = false;
				}
			}

			return quality;
		}

		/// <summary>
		/// Changes the given decision in place: it forces a transcode at the fixed 320 Kbps / 240p
		/// quality, explains why in both per-stream reasons, and turns off the local proxy. Callers
		/// holding that decision see the change.
		/// </summary>
		private PartPlaybackQuality GetConservativeQuality(PartDecision decision) {
			PartPlaybackQuality quality = new PartPlaybackQuality {
				Decision = decision,
				Play = true,
				SkipSubtitles = this._shouldSkipCaptions,
				Session = this._session,
				Settings = this.MediaSettingsFromPreferences()
			};

			VideoQuality qualityWeWantForConservativeNetwork = VideoQuality.Qualities[VideoQualitySetting.Q320Kbps240p];
			decision.DirectPlay = false;
			decision.TranscodeProtocol = Preferences.Current.VideoTranscodeProtocol;
			decision.TranscodeInfo = new MediaTranscodeInfo("The network is either metered, roaming or over its data limit");
			decision.TranscodeInfo.RemuxVideoGuess = false;
			decision.TranscodeInfo.TranscodeVideoReason = decision.TranscodeInfo.TranscodeReason;
			decision.TranscodeInfo.RemuxAudioGuess = false;
			decision.TranscodeInfo.TranscodeAudioReason = decision.TranscodeInfo.TranscodeReason;

			// Always transcode if we're on a conservative network at 320Kbps,240p
			decision.Resolution = qualityWeWantForConservativeNetwork.Resolution;

			// We don't use the local proxy while we're in conservative networking
			decision.UseLocalProxy = false;

			if (decision.Part.IsVideo) {
				quality.Settings.VideoQuality = qualityWeWantForConservativeNetwork.Quality;
				quality.Settings.VideoResolution = decision.Resolution;
			} else if (decision.Part.IsMusic) {
				// Music parts are capped at 64 instead of the MusicTranscodeBitrate preference.
				quality.Settings.MusicBitrate = 64;
			}

			return quality;
		}

		/// <summary>
		/// Builds a new settings object on each call, so callers can change it without affecting
		/// other decisions.
		/// </summary>
		private MediaSettings MediaSettingsFromPreferences() {
			MediaSettings settings = new MediaSettings {
				DirectPlay = Preferences.Current.EnableDirectPlay,
				DirectStream = Preferences.Current.EnableDirectStream,
				MusicBitrate = Preferences.Current.MusicTranscodeBitrate,
				SubtitleSize = Preferences.Current.SubtitleSize,
				AudioBoost = Preferences.Current.AudioBoost
			};

			return settings;
		}

		/// <summary>
		/// Tests a candidate audio stream against the profiles, keeping the part's current video
		/// and subtitle selections. It skips the gates in CanDirectPlayPart and discards the
		/// transcode explanation.
		/// </summary>
		public bool CanDirectPlayAudioStream(ValralioPart part, ValralioStream stream) {
			ValralioStream v, a, s;
			part.GetSelectedStreams(out v, out a, out s);
			a = stream;

			MediaTranscodeInfo transcodeInfo;
			return this.CanDirectPlay(part, v, a, s, out transcodeInfo);
		}

		private MediaChoice ToChoice(PlexMedia media, int mediaIndex) {
			MediaChoice choice = new MediaChoice(media, mediaIndex);
			this.AnalyzeMedia(choice);
			return choice;
		}

		/// <summary>
		/// Rebuilds choice.Parts from scratch, numbering parts in order from 0. Parts that will not
		/// be played as-is get the preferred quality's resolution for video items; parts played
		/// as-is keep the resolution of their selected video stream, or null if there is none.
		/// </summary>
		private void AnalyzeMedia(MediaChoice choice) {
			PlexItem item = choice.Media.Parent;
			int i = 0;
			choice.Parts.Clear();

			foreach (BraviNor.ValralioPart part in choice.Media.Parts) {
				MediaTranscodeInfo transcodeInfo;
				ValralioProtocol directPlayProtocol;

				// Also sets directPlayProtocol from the media's "protocol" value, and
				// transcodeInfo, which stays null when the part is played as-is.
				bool directPlay = this.CanDirectPlayPart(part, out transcodeInfo, out directPlayProtocol);
				PartDecision decision = new PartDecision(part, i) {
					DirectPlay = directPlay,
					DirectPlayProtocol = directPlayProtocol,
					NetworkLocation = this.location,
					TranscodeInfo = transcodeInfo,
					TranscodeProtocol = directPlay ? (ValralioProtocol)(-1) : Preferences.Current.VideoTranscodeProtocol
				};

				// set desired output format of the video as determined by the directPlay check.
				BraviNor.MediaResolution partResolution = null;
				if (item.IsVideoItem) {
					BraviNor.ValralioStream stream = part.GetSelectedStream(BraviNor.PlexStreamType.Video);
					if (stream != null) {
						partResolution = stream.GetResolution();
					}
				}

				if (decision.DirectPlay == false) {
					decision.UseLocalProxy = false;

					if (item.IsVideoItem) {
						decision.Resolution = this.videoQuality.Resolution;
					}
				} else {
					decision.Resolution = partResolution;
				}

				choice.Parts.Add(decision);

				i++;
			}

			// Sorts a copy so that choice.Parts keeps part order while the first element of the
			// copy is the worst part.
			List<PartDecision> decisions = new List<PartDecision>(choice.Parts);
			decisions.Sort(this.ComparePartDecisions);

			choice.WorstPart = decisions.FirstOrDefault();
		}

		/// <summary>
		/// Runs gates in a fixed order and stops at the first failure, recording a reason and,
		/// except for the webkit case, remux guesses. The order is: not a video, then a forced
		/// decision, then not optimized for streaming, then the preference, protocol, webkit,
		/// burned-in subtitles, resolution, anamorphic source and forced channel. Only a part that
		/// passes every gate reaches the profile match in CanDirectPlay.
		/// </summary>
		private bool CanDirectPlayPart(ValralioPart part, out MediaTranscodeInfo transcodeInfo, out ValralioProtocol directPlayProtocol) {
			PlexMedia media = part.Parent;
			// A missing parent media counts as an empty protocol, which the protocol gate below
			// accepts.
			string protocol = (media == null) ? string.Empty : media.Get("protocol");
			directPlayProtocol = protocol.ToDirectPlayProtocol();
			transcodeInfo = null;

			// Non-video parts return false here with no transcode info, and directPlayProtocol
			// already set.
			if (part.IsVideo == false) {
				return false;
			}

			// The forced decision is tested bit by bit, so if both DirectPlay and NoDirectPlay are
			// set, DirectPlay wins.
			if ((this.ForceMediaDecision & Valralio.ForceMediaDecision.DirectPlay) != 0) {
				return true;
			} else if ((this.ForceMediaDecision & Valralio.ForceMediaDecision.NoDirectPlay) != 0) {
				transcodeInfo = new MediaTranscodeInfo("Direct Play is disabled");
				ValralioStream video, audio, subtitle;
				part.GetSelectedStreams(out video, out audio, out subtitle);
				this.SetRemuxInfo(transcodeInfo, part, video, audio, subtitle);
				return false;
			}

			if (part.IsVideo && part.IsOptimizedForStreaming == false) {
				// Xbox 360 needs the MOOV (JAH-MOOV) at the beginning of the file for proper playback
				transcodeInfo = new MediaTranscodeInfo(
					"Video file is not optimized for streaming.  Xbox 360 requires MOOV at the front for proper playback.");

				ValralioStream video, audio, subtitle;
				part.GetSelectedStreams(out video, out audio, out subtitle);
				this.SetRemuxInfo(transcodeInfo, part, video, audio, subtitle);
				return false;
			}

			if (part.IsVideo && Preferences.Current.EnableDirectPlay == false) {
				transcodeInfo = new MediaTranscodeInfo("Direct Play is disabled in video preferences");
				ValralioStream video, audio, subtitle;
				part.GetSelectedStreams(out video, out audio, out subtitle);
				this.SetRemuxInfo(transcodeInfo, part, video, audio, subtitle);
				return false;
			}

			// An empty protocol, http or hls can go on; any other value, for example "rtmp", fails
			// here.
			if (string.IsNullOrEmpty(protocol) == false && protocol != "http" && protocol != "hls") {
				transcodeInfo = new MediaTranscodeInfo(string.Format("The {0} protocol cannot be Direct Played", protocol));
				ValralioStream video, audio, subtitle;
				part.GetSelectedStreams(out video, out audio, out subtitle);
				this.SetRemuxInfo(transcodeInfo, part, video, audio, subtitle);
				return false;
			}

			if (part.IsWebkit) {
				transcodeInfo = new MediaTranscodeInfo(string.Format("This video requires Flash or Silverlight, which cannot be Direct Played"));
				return false;
			}

			ValralioStream selectedVideoStream;
			ValralioStream selectedAudioStream;
			ValralioStream selectedSubtitleStream;
			part.GetSelectedStreams(out selectedVideoStream, out selectedAudioStream, out selectedSubtitleStream);

			// Any selected subtitle stream forces a transcode when incompatible subtitles are set
			// to be burned in; the subtitle format is not checked.
			if (selectedSubtitleStream != null && Preferences.Current.TranscodeIncompatibleSubtitles) {
				transcodeInfo = new MediaTranscodeInfo("The selected subtitles will be burned into the video stream");
				this.SetRemuxInfo(transcodeInfo, part, selectedVideoStream, selectedAudioStream, selectedSubtitleStream);
				return false;
			}

			// test resolution
			if (selectedVideoStream != null) {
				// An unknown resolution is treated like one above the limit, so it also fails.
				MediaResolution resolution = selectedVideoStream.GetResolution().HasValue ? selectedVideoStream.GetResolution() : null;
				// Only heights are compared: with a 720-line preference, a 1080-line stream fails
				// and a 720-line stream passes.
				if (resolution == null || (resolution.HasValue && resolution.Y.Value > this.videoQuality.Resolution.Y.Value)) {
					transcodeInfo = new MediaTranscodeInfo(
						string.Format("The video's resolution ({0}) is higher than the preferred resolution ({1})", resolution == null ? "unknown" : resolution.ToString(), this.videoQuality.Resolution.ToString()));
					this.SetRemuxInfo(transcodeInfo, part, selectedVideoStream, selectedAudioStream, selectedSubtitleStream);
					return false;
				}

				if (selectedVideoStream.IsAnamorphic) {
					transcodeInfo = new MediaTranscodeInfo("Anamorphic sources do not play properly");
					this.SetRemuxInfo(transcodeInfo, part, selectedVideoStream, selectedAudioStream, selectedSubtitleStream);
					return false;
				}
			}

			PlexItem item = part.Parent.Parent;
			string identifier = item.ContainerProperties.Get("identifier");
			if (string.IsNullOrEmpty(identifier) == false && ForcedTranscodeChannels.Contains(identifier)) {
				transcodeInfo = new MediaTranscodeInfo("The content from this channel must be transcoded");
				this.SetRemuxInfo(transcodeInfo, part, selectedVideoStream, selectedAudioStream, selectedSubtitleStream);
				return false;
			}

			// Reached only by video parts that passed every gate above; that method reports the
			// last possible failure, a profile mismatch.
			return CanDirectPlay(part, selectedVideoStream, selectedAudioStream, selectedSubtitleStream, out transcodeInfo);
		}

		/// <summary>
		/// Matches the part's container, selected codecs and protocol against the profiles. Unlike
		/// CanDirectPlayPart, it applies a forced decision only when it equals DirectPlay or
		/// NoDirectPlay exactly.
		/// </summary>
		private bool CanDirectPlay(ValralioPart part, ValralioStream video, ValralioStream audio, ValralioStream subtitle, out MediaTranscodeInfo transcodeInfo) {
			PlexMedia media = part.Parent;
			string protocol = (media == null) ? string.Empty : media.Get("protocol");
			transcodeInfo = null;

			if (this.ForceMediaDecision == Valralio.ForceMediaDecision.DirectPlay) {
				return true;
			} else if (this.ForceMediaDecision == Valralio.ForceMediaDecision.NoDirectPlay) {
				transcodeInfo = new MediaTranscodeInfo("Direct Play is disabled");
				this.SetRemuxInfo(transcodeInfo, part, video, audio, subtitle);
				return false;
			}

			// Without a container no profile can match, so the part fails before any codec is
			// inspected.
			string container = part.Get("container");
			if (string.IsNullOrEmpty(container)) {
				transcodeInfo = new MediaTranscodeInfo("The media has no container");
				return false;
			}

			// A missing stream gives an empty codec, and an empty codec skips that profile check.
			// A video part with no audio stream therefore matches on container and video codec
			// alone.
			string videoCodec = (video == null) ? string.Empty : video.Get("codec");
			string audioCodec = (audio == null) ? string.Empty : audio.Get("codec");
			// Non-video parts reach this method through CanDirectPlayAudioStream.
			List<DirectPlayProfile> profiles = (part.IsVideo) ? VideoProfiles : MusicProfiles;

			bool success = false;
			// The first profile that passes every check wins. For example, mp4 with h264 and aac
			// matches the first profile, while mpegts with h264 and aac matches the second only if
			// the mpeg preference is on.
			foreach (DirectPlayProfile profile in profiles) {
				if (profile.Containers.Contains(container) == false) {
					continue;
				}

				if (string.IsNullOrEmpty(videoCodec) == false && !profile.VideoCodecs.Contains(videoCodec)) {
					continue;
				}

				if (string.IsNullOrEmpty(audioCodec) == false && !profile.AudioCodecs.Contains(audioCodec)) {
					continue;
				}

				// None of the profiles above set Protocols, so this check passes for all of them.
				if (profile.Protocols != null && !profile.Protocols.Contains(protocol)) {
					continue;
				}

				if (profile.RequiresMediaCenterPack && Preferences.Current.EnableDirectPlayForMpegVideo == false) {
					continue;
				}

				success = true;
				break;
			}

			// The message names the most specific cause. It first looks for a container in no
			// profile, then a video codec in no profile, then an audio codec in no profile.
			// Otherwise every element is supported alone but no single profile fits them together,
			// for example mp4 with vc1 video.
			if (success == false) {
				string error;

				// These counts scan all video profiles regardless of which checks failed in the
				// loop.
				if (part.IsVideo) {
					if (VideoProfiles.Count(p => p.Containers.Contains(container)) == 0) {
						error = string.Format("The {0} video container cannot be Direct Played", container.ToFriendlyContainerName());
					} else if (string.IsNullOrEmpty(videoCodec) == false && VideoProfiles.Count(p => p.VideoCodecs.Contains(videoCodec)) == 0) {
						error = string.Format("The {0} video codec cannot be Direct Played", videoCodec.ToFriendlyCodecName());
					} else if (string.IsNullOrEmpty(audioCodec) == false && VideoProfiles.Count(p => p.AudioCodecs.Contains(audioCodec)) == 0) {
						error = string.Format("The {0} audio codec cannot be Direct Played", audioCodec.ToFriendlyCodecName());
					} else {
						error = string.Format("The {0} / {1} / {2} video format cannot be Direct Played", container.ToFriendlyContainerName(), videoCodec.ToFriendlyCodecName(), audioCodec.ToFriendlyCodecName());
					}
				} else {
					error = string.Format("The {0} / {1} music format cannot be Direct Played", container.ToFriendlyContainerName(), audioCodec.ToFriendlyCodecName());
				}

				transcodeInfo = new MediaTranscodeInfo(error);
				this.SetRemuxInfo(transcodeInfo, part, video, audio, subtitle);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Non-video parts get no guesses, so both remux flags stay false. The checks read the
		/// part's current stream selection rather than the streams passed in.
		/// </summary>
		private void SetRemuxInfo(MediaTranscodeInfo info, ValralioPart part, ValralioStream video, ValralioStream audio, ValralioStream subtitle) {
			if (part.IsVideo == true) {
				string reason;

				info.RemuxVideoGuess = this.CanRemuxVideo(part, out reason);
				if (info.RemuxVideoGuess == false) {
					info.TranscodeVideoReason = reason;
				}

				info.RemuxAudioGuess = this.CanRemuxVideoAudio(part, out reason);
				if (info.RemuxAudioGuess == false) {
					info.TranscodeAudioReason = reason;
				}
			}
		}

		private bool CanRemuxVideo(ValralioPart part) {
			string reason = null;
			return this.CanRemuxVideo(part, out reason);
		}

		/// <summary>
		/// Returns whether the video stream could be copied unchanged while the rest is transcoded.
		/// A forced DirectStream flag passes at once and skips every check below. NoDirectStream or
		/// the preference being off fails before the streams are read.
		/// </summary>
		private bool CanRemuxVideo(ValralioPart part, out string reason) {
			reason = null;
			if ((this.ForceMediaDecision & Valralio.ForceMediaDecision.DirectStream) != 0) {
				return true;
			} else if ((this.ForceMediaDecision & Valralio.ForceMediaDecision.NoDirectStream) != 0) {
				reason = "Direct Streaming is disabled";
				return false;
			} else if (Preferences.Current.EnableDirectStream == false) {
				reason = "Direct Streaming is disabled in video preferences";
				return false;
			}

			ValralioStream video, audio, subtitle;
			part.GetSelectedStreams(out video, out audio, out subtitle);

			if (video == null) {
				reason = "The video does not have a video stream";
				return false;
			}

			string videoCodec = video.Get("codec");
			ValralioProtocol protocol = Preferences.Current.VideoTranscodeProtocol;

			// Smooth Streaming and Silverlight transcode protocols never carry copied video.
			if (protocol == ValralioProtocol.smoothstream || protocol == ValralioProtocol.silverlight) {
				reason = "Smooth Streaming does not support Direct Streaming video";
				return false;
			}

			if (subtitle != null && Preferences.Current.TranscodeIncompatibleSubtitles) {
				reason = "The selected subtitles will be burned into the video stream";
				return false;
			}

			// test resolution
			MediaResolution resolution = video.GetResolution().HasValue ? video.GetResolution() : null;
			if (resolution == null || (resolution.HasValue && resolution.Y.Value > this.videoQuality.Resolution.Y.Value)) {
				reason = string.Format("The video's resolution ({0}) is higher than the preferred resolution ({1})", resolution == null ? "unknown" : resolution.ToString(), this.videoQuality.Resolution.ToString());
				return false;
			}

			// Only H.264 qualifies. For example, a 10-bit H.264 stream fails with a reason naming
			// bit depth 10, and an 8-bit one passes.
			if (videoCodec == "h264") {
				if (video.Get<int>("bitDepth") != 8) {
					reason = string.Format("The H.264 stream has a bitdepth of {0}", video.Get("bitDepth"));
					return false;
				}

				reason = null;
				return true;
			}

			reason = string.Format("The {0} video codec cannot be Direct Streamed", videoCodec.ToFriendlyCodecName());
			return false;
		}

		private bool CanRemuxVideoAudio(ValralioPart part) {
			string reason = null;
			return this.CanRemuxVideoAudio(part, out reason);
		}

		/// <summary>
		/// Returns whether the audio stream could be copied unchanged. Only the EnableDirectStream
		/// preference gates it, and the allowed codecs depend on the transcode protocol preference.
		/// </summary>
		private bool CanRemuxVideoAudio(ValralioPart part, out string reason) {
			if (Preferences.Current.EnableDirectStream == false) {
				reason = "Direct Streaming is disabled in video preferences";
				return false;
			}

			ValralioStream video, audio, subtitle;
			part.GetSelectedStreams(out video, out audio, out subtitle);

			if (audio == null) {
				reason = "The video does not have an audio stream";
				return false;
			}

			string audioCodec = audio.Get("codec");
			ValralioProtocol protocol = Preferences.Current.VideoTranscodeProtocol;

			if (protocol == ValralioProtocol.smoothstream || protocol == ValralioProtocol.silverlight) {
				reason = "Smooth Streaming does not support Direct Streaming audio";
				return false;
			}

			// For dash and hls only aac and mp3 pass; for http only aac and ac3 pass. Any other
			// protocol falls through to the failure below.
			if (protocol == ValralioProtocol.dash || protocol == ValralioProtocol.hls) {
				if (audioCodec == "aac"
						|| audioCodec == "mp3") {
					reason = null;
					return true;
				}
			} else if (protocol == ValralioProtocol.http) {
				if (audioCodec == "aac" || audioCodec == "ac3") {
					reason = null;
					return true;
				}
			}

			// Also reached when the protocol is recognised but the codec is not in its list; for
			// example, ac3 under hls.
			reason = string.Format("The {0} audio codec cannot be Direct Streamed", audioCodec.ToFriendlyCodecName());
			return false;
		}

		/// <summary>
		/// Compare media choices by their worst parts, worst-to-best; a media with no parts ranks
		/// lowest.
		/// </summary>
		private int CompareMediaChoices(MediaChoice x, MediaChoice y) {
			if (x.WorstPart == null || y.WorstPart == null) {
				// false ranks below true: if x has no worst part and y does, this returns -1, so x
				// sorts lower; if neither has one, the result is 0.
				return (x.WorstPart != null).CompareTo(y.WorstPart != null);
			}
			return this.ComparePartDecisions(x.WorstPart, y.WorstPart);
		}

		/// <summary>
		/// A positive result means x is the better part and a negative one means y is. For video
		/// items the rules apply in this order. Unless PreferHigherQualityTranscodesOverDirectPlay
		/// is on, playing as-is wins first. Then come having a video stream, meeting the preferred
		/// resolution, remuxable video, and a higher resolution within the preferred one. Then,
		/// when that preference is on, playing as-is. Then remuxable audio, and finally a higher
		/// resolution overall.
		/// </summary>
		private int ComparePartDecisions(PartDecision x, PartDecision y) {
			ValralioStream xVideo, xAudio, xSubtitle;
			x.Part.GetSelectedStreams(out xVideo, out xAudio, out xSubtitle);

			ValralioStream yVideo, yAudio, ySubtitle;
			y.Part.GetSelectedStreams(out yVideo, out yAudio, out ySubtitle);

			if (this.item.IsVideoItem) {
				bool pref = Preferences.Current.PreferHigherQualityTranscodesOverDirectPlay;
				if (!pref) {
					if (x.DirectPlay && !y.DirectPlay) {
						return 1;
					}
					if (!x.DirectPlay && y.DirectPlay) {
						return -1;
					}
				}

				// If one has a stream but not the other, we'll take the one with the stream always
				if (xVideo != null && yVideo == null) {
					// Video streams are dereferenced below, so both must be present from here on;
					// two parts with no video stream rank equal.
					return 1;
				}
				if (xVideo == null && yVideo != null) {
					return -1;
				}
				if (xVideo == null && yVideo == null) {
					return 0;
				}

				MediaResolution xResolution = xVideo.GetResolution();
				MediaResolution yResolution = yVideo.GetResolution();
				MediaResolution qResolution = this.videoQuality.Resolution;

				// With a 720-line preference, a 1080-line part beats a 480-line part here, before
				// remux guesses are considered.
				if (xResolution >= qResolution && yResolution < qResolution) {
					return 1;
				} else if (yResolution >= qResolution && xResolution < qResolution) {
					return -1;
				}

				// Remux guesses are compared only when both parts have transcode info, which parts
				// that are played as-is do not have.
				if (x.TranscodeInfo != null && y.TranscodeInfo != null) {
					if (x.TranscodeInfo.RemuxVideoGuess && !y.TranscodeInfo.RemuxVideoGuess) {
						return 1;
					}
					if (!x.TranscodeInfo.RemuxVideoGuess && y.TranscodeInfo.RemuxVideoGuess) {
						return -1;
					}
				}

				// Prefers the higher resolution only when it does not exceed the preferred one.
				// For example, with a 720-line preference, 720 beats 480 here, but 1080 against
				// 720 falls through to the later rules.
				if (xResolution > yResolution && xResolution <= qResolution) {
					return 1;
				} else if (xResolution < yResolution && yResolution <= qResolution) {
					return -1;
				}
				if (pref) {
					if (x.DirectPlay && !y.DirectPlay) {
						return 1;
					}
					if (!x.DirectPlay && y.DirectPlay) {
						return -1;
					}
				}

				if (x.TranscodeInfo != null && y.TranscodeInfo != null) {
					if (x.TranscodeInfo.RemuxAudioGuess && !y.TranscodeInfo.RemuxAudioGuess) {
						return 1;
					}
					if (!x.TranscodeInfo.RemuxAudioGuess && y.TranscodeInfo.RemuxAudioGuess) {
						return -1;
					}
				}

				// The last tie-break for video items is plain resolution, so 1080 beats 720 only
				// if every earlier rule ties.
				if (xResolution > yResolution) {
					return 1;
				} else if (xResolution < yResolution) {
					return -1;
				}
			} else {
				// For non-video items, playing as-is always comes first, then having an audio
				// stream, then the higher audio bitrate.
				if (x.DirectPlay && !y.DirectPlay) {
					return 1;
				}
				if (!x.DirectPlay && y.DirectPlay) {
					return -1;
				}

				// If one has a stream but not the other, we'll take the one with the stream always
				if (xAudio != null && yAudio == null) {
					return 1;
				}
				if (xAudio == null && yAudio != null) {
					return -1;
				}
				if (xAudio == null && yAudio == null) {
					return 0;
				}

				// Compare the audio bitrate
				if (xAudio != null && yAudio != null) {
					// Bitrate comes from the stream's "bitrate" property; for example, 320 beats
					// 128.
					int xBitrate = xAudio.Get<int>("bitrate");
					int yBitrate = yAudio.Get<int>("bitrate");

					if (xBitrate > yBitrate) {
						return 1;
					} else if (xBitrate < yBitrate) {
						return -1;
					}
				}
			}

			return 0;
		}
	}
}
