/*
 * Wraps the attributes of a Stream element and exposes typed views of them: numeric id and index,
 * stream type, selection flag, anamorphic flag and subtitle format. A stream can also be created
 * in code from just a type and a selection, stored as the same text attributes the XML would
 * carry.
 */
using System;
using System.Xml;
using System.IO;
using System.Globalization;

namespace BraviNor
{
    public class ValralioStream : ValralioObject
    {
        internal ValralioStream(XmlReader reader)
        {
            CopyAttributes(reader);
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement("Stream");

            if (!isEmptyElement)
            {
                reader.ReadEndElement();
            }
        }

        internal ValralioStream(PlexStreamType type, bool selected)
        {
            // Stored as invariant-culture integer text, so the typed getters read it back the same
            // way as parsed XML.
            Set("streamType", ((int)type).ToString(CultureInfo.InvariantCulture));
            Set("selected", selected ? "1" : "0");
        }

        public ValralioStream()
        {
        }

        public int Id
        {
            get
            {
                return Get<int>("id");
            }
        }

        public int Index
        {
            get
            {
                return Get<int>("index");
            }
        }

        public bool IsAnamorphic
        {
            get
            {
                // Only the exact text "1" counts as anamorphic.
                return Get("anamorphic") == "1";
            }
        }

        public PlexStreamType Type
        {
            get
            {
                return (PlexStreamType)Get<int>("streamType");
            }
        }

        public bool IsSelected 
        { 
            get 
            {
                // Any nonzero number counts as selected, while the setter always writes "1" or
                // "0".
                return (Get<int>("selected") != 0);
            }
            set
            {
                if (value)
                {
                    Set("selected", "1");
                }
                else
                {
                    Set("selected", "0");
                }
            }
        }

        public string SubtitleFormat
        {
            get
            {
                // Falls back to the codec attribute when format is missing or empty.
                string foramt = Get("format");
                if (String.IsNullOrEmpty(foramt))
                {
                    foramt = Get("codec");
                }

                return foramt;
            }
        }

        public MediaResolution GetResolution()
        {
            return MediaResolution.FromWidthAndHeight(this);
        }
    }
}
