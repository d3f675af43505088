/*
 * Reads media playback preferences from the attributes of one MediaSettings element into nullable
 * numbers, two resolutions and two direct-play flags. The parameterless constructor sets the
 * defaults. The XML constructor runs it first and then overrides a value only where its attribute
 * parses. All attributes are read before the element is consumed. I/O and disposed-reader failures
 * are rethrown as XmlException, so callers handle one exception type.
 */
using System;
using System.Xml;
using System.Globalization;

namespace BraviNor
{
    public class MediaSettings : ValralioObject
    {
        public MediaSettings()
        {
            // Both flags default to true, so an element that lacks directPlay or directStream
            // still allows both.
            DirectPlay = DirectStream = true;
            VideoResolution = new MediaResolution();
            PhotoResolution = new MediaResolution();
        }

        /// <summary>
        /// Expects the reader to be positioned on the element. Any other element returns at once,
        /// leaving only the defaults set and the reader not advanced.
        /// </summary>
        internal MediaSettings(XmlReader reader)
            : this()
        {
            try 
            {
                if (!reader.IsStartElement("MediaSettings")) 
                    return;

                string value;
                int temp;
                // Captured before ReadStartElement moves the reader, because after that move
                // IsEmptyElement would describe a different node.
                bool isEmptyElement = reader.IsEmptyElement;
                
                value = reader.GetAttribute("videoQuality");
                // A missing, unparsable or negative value leaves the property null.
                if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
                {
                    // NumberStyles.Any accepts thousands separators and parentheses. So "1,500"
                    // gives 1500, while "(5)" parses to -5 and is then dropped by this check.
                    if (temp >= 0) 
                        VideoQuality = temp;
                }

                value = reader.GetAttribute("maxVideoBitrate");
                if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
                {
                    if (temp >= 0) 
                        MaxVideoBitrate = temp;
                }

                value = reader.GetAttribute("musicBitrate");
                if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
                {
                    if (temp >= 0)
                        MusicBitrate = temp;
                }

                value = reader.GetAttribute("photoQuality");
                if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
                {
                    if (temp >= 0) 
                        PhotoQuality = temp;
                }

                value = reader.GetAttribute("videoResolution");
                MediaResolution res;
                // An unparsable resolution keeps the default.
                if (MediaResolution.TryParse(value, out res))
                {
                    VideoResolution = res;
                }

                value = reader.GetAttribute("photoResolution");
                if (MediaResolution.TryParse(value, out res))
                {
                    PhotoResolution = res;
                }

                value = reader.GetAttribute("subtitleSize");
                if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
                {
                    if (temp >= 0) 
                        SubtitleSize = temp;
                }

                value = reader.GetAttribute("audioBoost");
                if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
                {
                    if (temp >= 0) 
                        AudioBoost = temp;
                }

                value = reader.GetAttribute("directPlay");
                // Only the exact text "1" or "0" changes the flag. "true", "yes" or anything else
                // keeps the default.
                if (value == "1")
                {
                    DirectPlay = true;
                }
                else if (value == "0")
                {
                    DirectPlay = false;
                }

                value = reader.GetAttribute("directStream");
                if (value == "1")
                {
                    DirectStream = true;
                }
                else if (value == "0")
                {
                    DirectStream = false;
                }


                // Consumes the start tag. An empty element has no end tag, so ReadEndElement runs
                // only for a non-empty one, and it throws if any child element is present.
                reader.ReadStartElement("MediaSettings");
                if (!isEmptyElement)
                {
                    reader.ReadEndElement();
                }
            }
            catch (System.IO.IOException ex)
            {
                // Wraps stream failures so that callers catching XmlException also see read errors
                // from the underlying stream. The original exception is kept as the inner
                // exception.
                throw new XmlException(ex.Message, ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw new XmlException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Null means the attribute was absent, unparsable or negative. Zero is a valid stored
        /// value.
        /// </summary>
        public int? VideoQuality
        {
            get;
            set;
        }

        public int? MaxVideoBitrate
        {
            get;
            set;
        }
        
        public int? MusicBitrate
        {
            get;
            set;
        }

        public int? PhotoQuality
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as a new MediaResolution from the constructor, so it is not null unless a caller
        /// assigns null.
        /// </summary>
        public MediaResolution VideoResolution
        {
            get;
            set;
        }

        public MediaResolution PhotoResolution
        {
            get;
            set;
        }

        public int? SubtitleSize
        {
            get;
            set;
        }

        public int? AudioBoost
        {
            get;
            set;
        }

        public bool DirectStream
        {
            get;
            set;
        }

        public bool DirectPlay
        {
            get;
            set;
        }
    }
}
