/*
 * Represents one Media entry of a PlexItem as a set of attributes plus its ValralioPart list. It
 * is built either from a Media XML element or from a binary stream written by Write. Accessors
 * derive playback facts from the attributes and fall back to other attributes or to the parts when
 * a value is missing: resolution comes from width and height, then from videoResolution and
 * aspectRatio, and duration comes from the attribute, then from the sum of part durations.
 * ResolveIndirect follows an indirect media's single part to the server and hands the real media
 * to a callback.
 */
using System;
using System.IO;
using System.Xml;
using IdentityMine.Xbox.ServiceAccess;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraviNor
{
    public class PlexMedia : ValralioObject, IBinarySerializable
    {
        /// <summary>
        /// Height assumed when videoResolution is the label "sd"; both resolution methods use it.
        /// </summary>
        public const int StandardDefinitionHeight = 360;

        public PlexItem Parent { get; internal set; }
        public List<ValralioPart> Parts { get; internal set; }

        /// <summary>
        /// Expects the reader on a Media start element. Attributes are copied first because
        /// ReadStartElement moves the reader past them.
        /// </summary>
        internal PlexMedia(PlexItem item, XmlReader reader)
        {
            this.Parent = item;
            this.Parts = new List<ValralioPart>();
            this.CopyAttributes(reader);

            // This is captured before ReadStartElement moves on. An empty element has no end tag,
            // so the child loop and ReadEndElement run only for a non-empty one.
            var isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement("Media");

            if (!isEmptyElement)
            {
                // Runs until the reader reaches the Media end tag. Each branch must consume its
                // whole child element, or the loop would see that element again.
                while (reader.IsStartElement())
                {
                    // Only Part children are recognised here. Any other child element is
                    // skipped.
                    switch (reader.Name)
                    {
                        case "Part":
                            this.Parts.Add(new ValralioPart(this, reader));
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }

                reader.ReadEndElement();
            }
        }

        public PlexMedia(PlexItem item)
        {
            this.Parent = item;
            this.Parts = new List<ValralioPart>();
        }

        public bool IsOptimizedForStreaming
        {
            get
            {
                return this.Get("optimizedForStreaming") == "1";
            }
        }

        /// <summary>
        /// Tries the width and height attributes first and returns true once both parse to nonzero
        /// values; a failed parse leaves the value at 0. Otherwise it uses videoResolution, where
        /// "sd" means 360 and a number is the height. Width is then derived from aspectRatio with
        /// truncation, e.g. 720 × 1.78 = 1281.6 gives 1281. It returns true whenever a height is
        /// found, even if width stays 0 or keeps the attribute value because aspectRatio is
        /// missing.
        /// </summary>
        public bool GetVideoResolution(out int width, out int height)
        {
            width = height = 0;

            string widthString = this.Get("width");
            string heightString = this.Get("height");
            if (!string.IsNullOrEmpty(widthString))
            {
                int.TryParse(widthString, NumberStyles.Any, CultureInfo.InvariantCulture, out width);
            }

            if (!string.IsNullOrEmpty(heightString))
            {
                int.TryParse(heightString, NumberStyles.Any, CultureInfo.InvariantCulture, out height);
            }

            if (height != 0 && width != 0)
            {
                return true;
            }

            // Can't help any more.
            string videoResolution = this.Get("videoResolution");
            if (!string.IsNullOrEmpty(videoResolution))
            {
                // talk about overloading this thing.
                if (videoResolution.Equals("sd", StringComparison.OrdinalIgnoreCase))
                {
                    height = PlexMedia.StandardDefinitionHeight;
                }
                else
                {
                    int.TryParse(videoResolution, NumberStyles.Any, CultureInfo.InvariantCulture, out height);
                }

                if (height != 0)
                {
                    string aspectRatio = this.Get("aspectRatio");
                    float fAspectRatio;
                    if (!string.IsNullOrEmpty(aspectRatio) && float.TryParse(aspectRatio, NumberStyles.Any, CultureInfo.InvariantCulture, out fAspectRatio))
                    {
                        width = (int)(height * fAspectRatio);
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps the four known labels to whole frames per second using exact, case-sensitive
        /// matching. A missing value or any other label returns 0.
        /// </summary>
        public int GetFrameRate()
        {
            string videoFrameRate = this.Get("videoFrameRate");
            if (!string.IsNullOrEmpty(videoFrameRate))
            {
                switch (videoFrameRate)
                {
                    case "24p":
                        return 24;
                    case "60p":
                        return 60;
                    case "NTSC":
                        return 30;
                    case "PAL":
                        return 25;
                    default:
                        break;
                }
            }

            return 0;
        }

        /// <summary>
        /// True only for the exact attribute text "1".
        /// </summary>
        public bool IsIndirect
        {
            get
            {
                return this.Get("indirect") == "1";
            }
        }

        /// <summary>
        /// Leaves Parts null; Read fills it in afterwards.
        /// </summary>
        public PlexMedia()
        {
        }

        /// <summary>
        /// Base state goes first, then the parts. Read consumes them in the same order, so the two
        /// methods must change together.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.WriteList(this.Parts);
        }

        public override void Read(BinaryReader reader)
        {
            base.Read(reader);
            this.Parts = reader.ReadList(PartFactory);
        }

        /// <summary>
        /// Passed to ReadList so that each part read from the stream is linked to this media as its
        /// parent.
        /// </summary>
        private ValralioPart PartFactory(BinaryReader reader)
        {
            return ValralioPart.Read(reader, this);
        }

        internal static PlexMedia Read(BinaryReader reader, PlexItem parent)
        {
            // Parent is set before reading, so the returned media is already attached to its item.
            PlexMedia media = new PlexMedia() { Parent = parent };
            media.Read(reader);
            return media;
        }

        /// <summary>
        /// Unlike the overload above, aspectRatio is applied whenever either attribute is 0 and a
        /// height is known, even a height taken from the attribute itself. For example, width 0,
        /// height 1080 and aspectRatio 1.78 give width 1922. X and Y are set only when both values
        /// end up positive; otherwise the result is returned as newly constructed.
        /// </summary>
        public MediaResolution GetVideoResolution()
        {
            MediaResolution res = new MediaResolution();

            int width = this.Get<int>("width");
            int height = this.Get<int>("height");

            if (width == 0 || height == 0)
            {
                // Can't help any more.
                string videoResolution = this.Get("videoResolution");
                if (!string.IsNullOrEmpty(videoResolution))
                {
                    // talk about overloading this thing.
                    if (videoResolution.Equals("sd", StringComparison.OrdinalIgnoreCase))
                    {
                        height = PlexMedia.StandardDefinitionHeight;
                    }
                    else
                    {
                        int.TryParse(videoResolution, NumberStyles.Any, CultureInfo.InvariantCulture, out height);
                    }
                }

                if (height != 0)
                {
                    string aspectRatio = this.Get("aspectRatio");
                    float fAspectRatio;
                    if (!string.IsNullOrEmpty(aspectRatio) && float.TryParse(aspectRatio, NumberStyles.Any, CultureInfo.InvariantCulture, out fAspectRatio))
                    {
                        width = (int)(height * fAspectRatio);
                    }
                }
            }

            if (width > 0 && height > 0)
            {
                res.X = width;
                res.Y = height;
            }

            return res;
        }

        /// <summary>
        /// Prefers the duration attribute in milliseconds, e.g. 5400000 gives 1h30m. When that
        /// value is not positive, it sums the part durations, which gives zero when there are no
        /// parts.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                long durationMs = this.Get<long>("duration");
                if (durationMs > 0)
                {
                    return TimeSpan.FromMilliseconds(durationMs);
                }
                else
                {
                    TimeSpan duration = TimeSpan.Zero;
                    foreach (var part in this.Parts)
                    {
                        duration += part.Duration;
                    }

                    return duration;
                }
            }
        }

        /// <summary>
        /// True only when the accessibility of every part is known; with no parts it is true.
        /// </summary>
        public bool IsAccessibilityKnown
        {
            get
            {
                foreach (var part in this.Parts)
                {
                    if (!part.IsAccessibilityKnown)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Uses the same rule as IsAccessibilityKnown: one inaccessible part makes the media
        /// inaccessible, and no parts counts as accessible.
        /// </summary>
        public bool IsAccessible
        {
            get
            {
                foreach (var part in this.Parts)
                {
                    if (!part.IsAccessible)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Throws before any request unless the media is indirect and has exactly one part. It asks
        /// the parent item's server client, with caching enabled, for the container at that part's
        /// address. The container must hold one child with one media; that media is passed to
        /// callback, or PlexException is raised. A failed request passes null to callback.
        /// </summary>
        public void ResolveIndirect(Action<PlexMedia> callback)
        {
            if (!this.IsIndirect)
            {
                throw new PlexException("Media is not indirect");
            }

            ValralioContainer realContainer = null;
            PlexMedia realMedia = this;
            if (this.Parts.Count != 1)
            {
                throw new PlexException("Unexpected number of parts in indirect media");
            }

            ValralioPart part = this.Parts[0];
            PlexClient serverClient = PlexClient.FromItem(realMedia.Parent);

            serverClient.GetContainerAsync(part.Address, (r, result) =>
                {
                    if (result.IsSuccessful)
                    {
                        realContainer = result.Container;
                        if (realContainer.Children.Count != 1)
                        {
                            throw new PlexException("Unexpected number of items found in indirect media container");
                        }

                        PlexItem realItem = realContainer.Children[0];
                        if (realItem.Media.Count != 1)
                        {
                            throw new PlexException("Unexpected number of media found in indirect item");
                        }

                        realMedia = realItem.Media[0];
                        callback(realMedia);
                    }
                    else
                    {
                        callback(null);
                    }
                },
                cache: true,
                // Don't re-resolve because there shouldn't be an indirect item inside an indirect item.
                expandIndirect: false);
        }
    }
}
