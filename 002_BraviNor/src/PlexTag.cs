/*
 * Represents a single tag element from Plex XML, built from an XmlReader and able to round-trip
 * through binary serialization.
 */
using System.IO;
using System.Xml;

namespace BraviNor
{
    public class PlexTag : ValralioObject
    {
        public string Name { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// The reader must be positioned on the tag's start element. Name holds the element name
        /// and Value holds its tag attribute, or null if that attribute is absent.
        /// </summary>
        internal PlexTag(XmlReader reader)
        {
            Name = reader.Name;
            Value = reader["tag"];
            
            CopyAttributes(reader);
            
            // This is captured before ReadStartElement, because the read moves the reader off the
            // element. It records whether a separate end tag must be consumed.
            var isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            
            if (!isEmptyElement)
            {
                // This assumes the element has no child content: the end tag must follow the start
                // tag directly.
                reader.ReadEndElement();   
            }
        }

        public PlexTag() : base()
        {
        }

        /// <summary>
        /// The field order here must match Read exactly: base data first, then Name, then Value.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);

            writer.WriteString(Name);
            writer.WriteString(Value);
        }

        public override void Read(BinaryReader reader)
        {
            base.Read(reader);

            Name = reader.ReadString();
            Value = reader.ReadString();
        }
    }
}
