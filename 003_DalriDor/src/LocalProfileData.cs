/*
 * Holds the profile settings kept on the device and converts them to and from a binary stream.
 * These are the active server, now-playing queue state, video quality choices, theme music and
 * subtitle size. Save always writes the newest layout, tagged "3.0.0". Load reads the version
 * string first and then only the fields that layout contains, so both methods must keep the same
 * field order. Fields an older layout lacks keep their current values, such as the Normal subtitle
 * size default.
 */
namespace DalriDor
{
    using System;
    using System.IO;

    using IdentityMine.Xbox.Presentation.Helpers;
    using IdentityMine.Xbox.Presentation.Storage;

    using BraviNor;

    public class LocalProfileData : ProfileDataBase, ISerializeBinary
    {
        public string Version { get; set; }

        public ValralioServer ActiveServer { get; set; }

        public bool IsThemeMusicEnabled { get; set; }

        public string NowPlayingContainerAddress { get; set; }

        public string NowPlayingCurrentTrackId { get; set; }

        public int NowPlayingLoopingSate { get; set; }

        /// <summary>
        /// On a new instance this stays Normal after loading a "1.0.0" or "2.0.0" profile, since
        /// those layouts carry no subtitle size.
        /// </summary>
        public int SubtitleSize { get; set; } = (int)DalriDor.Helpers.SubtitleSize.Normal;

        // We don't need to save volume, since that's gonna be fixed.
        public bool NowPlayingIsShuffled { get; set; }

        public int NowPlayingPlaylistShuffleSeed { get; set; }

        public string CurrentLibraryVideoQualityId { get; set; }

        public string CurrentChannelVideoQualityId { get; set; }

        public string CurrentPlayQueueId{ get; set; }

        public string CurrentPlayQueueItemId { get; set; }

        public string CurrentPlayQueueType { get; set; }

        public string CurrentPlayQueueHost { get; set; }

        /// <summary>
        /// Reads fields in exactly the order Save writes them, and any mismatch shifts every later
        /// read. The version string picks the layout: "1.0.0" stops after the presence flag,
        /// "2.0.0" adds the now-playing and quality fields, and any other version is read as the
        /// full layout Save produces.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            Version = reader.ReadString();
            // A boolean precedes the server data; false means no server data follows, and
            // ActiveServer is cleared.
            var serverConfigured = reader.ReadBoolean();
            if (serverConfigured)
            {
                ActiveServer = new ValralioServer();
                // The server reader gets the version for every layout except "1.0.0", which uses
                // the overload without it.
                if (Version != "1.0.0")
                {
                    ActiveServer.Read(reader, Version);
                }
                else
                {
                    ActiveServer.Read(reader);
                }
            }
            else
            {
                ActiveServer = null;
            }

            HasReceivedPresenceNotification = reader.ReadBoolean();

            if (Version != "1.0.0" && Version != "2.0.0")
            {
                NowPlayingContainerAddress = reader.ReadString();
                NowPlayingCurrentTrackId = reader.ReadString();
                NowPlayingLoopingSate = reader.ReadInt32();
                NowPlayingIsShuffled = reader.ReadBoolean();
                NowPlayingPlaylistShuffleSeed = reader.ReadInt32();
                CurrentLibraryVideoQualityId = reader.ReadString();
                CurrentChannelVideoQualityId = reader.ReadString();
                IsThemeMusicEnabled = reader.ReadBoolean();
                SubtitleSize = reader.ReadInt32();
                CurrentPlayQueueId = reader.ReadString();
                CurrentPlayQueueItemId = reader.ReadString();
                CurrentPlayQueueType = reader.ReadString();
                CurrentPlayQueueHost = reader.ReadString();
            }
            else if (Version != "1.0.0")
            {
                NowPlayingContainerAddress = reader.ReadString();
                NowPlayingCurrentTrackId = reader.ReadString();
                NowPlayingLoopingSate = reader.ReadInt32();
                NowPlayingIsShuffled = reader.ReadBoolean();
                NowPlayingPlaylistShuffleSeed = reader.ReadInt32();
                CurrentLibraryVideoQualityId = reader.ReadString();
                CurrentChannelVideoQualityId = reader.ReadString();
            }
        }

        /// <summary>
        /// Always writes the full current layout tagged "3.0.0", in the order that Load's first
        /// version branch reads back.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            writer.Write("3.0.0");

            // This flag must match whether server data follows, because Load reads the server only
            // when it is true.
            writer.Write(ActiveServer != null ? true : false);
            if (null != ActiveServer)
            {
                ActiveServer.Write(writer);
            }

            writer.Write((bool)HasReceivedPresenceNotification);

            // version 1.1 add
            writer.Write(string.IsNullOrEmpty(NowPlayingContainerAddress)? "" : NowPlayingContainerAddress);
            // Like the line above and each later string write, this writes an empty string in
            // place of null, since BinaryWriter.Write(string) throws on null; after a round trip
            // these properties come back empty rather than null.
            writer.Write(string.IsNullOrEmpty(NowPlayingCurrentTrackId) ? "" : NowPlayingCurrentTrackId);
            writer.Write(NowPlayingLoopingSate);
            writer.Write(NowPlayingIsShuffled);
            writer.Write(NowPlayingPlaylistShuffleSeed);
            writer.Write(string.IsNullOrEmpty(CurrentLibraryVideoQualityId) ? "" : CurrentLibraryVideoQualityId);
            writer.Write(string.IsNullOrEmpty(CurrentChannelVideoQualityId) ? "" : CurrentChannelVideoQualityId);

            // version 2.1 add
            writer.Write(IsThemeMusicEnabled);
            //version 2.2
            writer.Write(SubtitleSize);

            //version 3.0
            writer.Write(string.IsNullOrEmpty(CurrentPlayQueueId) ? "" : CurrentPlayQueueId);
            writer.Write(string.IsNullOrEmpty(CurrentPlayQueueItemId) ? "" : CurrentPlayQueueItemId);
            writer.Write(string.IsNullOrEmpty(CurrentPlayQueueType) ? "" : CurrentPlayQueueType);
            writer.Write(string.IsNullOrEmpty(CurrentPlayQueueHost) ? "" : CurrentPlayQueueHost);

        }

    }
}
