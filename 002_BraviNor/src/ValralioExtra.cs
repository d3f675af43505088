/*
 * Reads an Extras XML element into Children, one PlexItem per Video element, skipping any other
 * child; the parameterless constructor gives an empty list.
 */
using System.Collections.Generic;
using System.Xml;

namespace BraviNor
{
    public class ValralioExtra : PlexMedia
    {
        public ValralioExtra(PlexClient client, ValralioContainer container, XmlReader reader)
        {
            Children = new List<PlexItem>();
            CopyAttributes(reader);

            // Taken before ReadStartElement moves past the tag; an empty element has no end tag,
            // so returning early keeps ReadEndElement from being called on it.
            var isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement(@"Extras");

            if (isEmpty)
            {
                return;
            }

            while (reader.IsStartElement())
            {
                switch (reader.Name)
                {
                    case @"Video":
                        Children.Add(new PlexItem(client, container, reader));
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.ReadEndElement();
        }

        public ValralioExtra()
        {
            Children = new List<PlexItem>();
        }
             
        public List<PlexItem> Children;
    }
}
