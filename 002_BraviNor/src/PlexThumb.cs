/*
 * Reads a Thumb element into an attribute bag and moves the XmlReader past the whole element,
 * whether or not it is empty.
 */
using System.Xml;

namespace BraviNor
{
	public class PlexThumb : ValralioObject
	{
		internal PlexThumb(XmlReader reader)
		{
			// Copy attributes
			CopyAttributes(reader);
			// Read to end
			var empty = reader.IsEmptyElement;
			reader.ReadStartElement("Thumb");
			if (!empty)
			{
				reader.ReadEndElement();
			}
		}

		public PlexThumb()
		{
		}
	}
}
