/*
 * Keeps the attributes of a Location element through CopyAttributes and consumes the element. A
 * non-empty Location must still have no child elements.
 */
using System.Xml;

namespace BraviNor
{
    public class PlexLocation : ValralioObject
    {
        internal PlexLocation(XmlReader reader)
        {
            CopyAttributes(reader);
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement("Location");

            if (!isEmptyElement)
            {
                reader.ReadEndElement();
            }
        }

        public PlexLocation()
        {
        }
    }
}
