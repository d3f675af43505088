/*
 * Extends the string property bag with a list of tags. Properties can be filled from XML element
 * attributes or copied between objects. Tags are looked up by exact Name, and the first non-empty
 * value wins across several names. Serialization writes the base properties first and then the tag
 * list, and Read consumes them in that order.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BraviNor
{
  public class ValralioObject : PropertyContainer
  {
    public List<PlexTag> Tags
    {
      get;
      internal set;
    }

    internal ValralioObject()
    {
      // Tags always starts as an empty list, so the lookups never see null unless it is later set
      // to null.
      Tags = new List<PlexTag>();
    }

    public List<PlexTag> GetTagsOfClass(string cls)
    {
      List<PlexTag> result = new List<PlexTag>();

      foreach (PlexTag tag in Tags)
      {
        // The Name comparison is ordinal and case-sensitive. The result is a new list, empty when
        // nothing matches.
        if (tag.Name == cls)
        {
          result.Add(tag);
        }
      }

      return result;
    }

    public string GetFirstTag(string name)
    {
      foreach (PlexTag tag in Tags)
      {
        if (tag.Name == name)
        {
          // The first match in list order wins, even if its value is empty.
          return tag.Value;
        }
      }

      return string.Empty;
    }


    public string GetFirstTagOf(params string[] names)
    {
      foreach (string name in names)
      {
        // An empty value counts as missing. For example, ("a", "b") returns b's value when a's
        // first tag is empty.
        string result = GetFirstTag(name);

        if (!string.IsNullOrEmpty(result))
        {
          return result;
        }
      }

      return string.Empty;
    }

    protected void CopyAttributes(XmlReader reader)
    {
      for (int i = 0; i < reader.AttributeCount; i++)
      {
        reader.MoveToAttribute(i);
        // Existing properties with the same name are overwritten.
        Set(reader.Name, reader.Value);
      }

      // Returns the reader to the element node so the caller can go on reading the element after
      // the attributes.
      reader.MoveToElement();
    }

    protected void CopyAttribute(ValralioObject source, string attribute)
    {
      ValralioObject.CopyAttribute(source, this, attribute);
    }

    protected void TryCopyAttribute(ValralioObject source, string attribute)
    {
      ValralioObject.TryCopyAttribute(source, this, attribute);
    }

    protected static void TryCopyAttribute(ValralioObject source, ValralioObject dest, string attribute)
    {
      // Existing destination values, even empty ones, are kept.
      if (source.Has(attribute) && !dest.Has(attribute))
      {
        CopyAttribute(source, dest, attribute);
      }
    }

    protected static void CopyAttribute(ValralioObject source, ValralioObject dest, string attribute)
    {
      // A property missing from the source is set as an empty string on the destination.
      dest.Set(attribute, source.Get(attribute));
    }

    public override void Write(BinaryWriter writer)
    {
      base.Write(writer);
      // The tags follow the property dictionary. Read relies on this order.
      writer.WriteList(Tags);
    }

    public override void Read(BinaryReader reader)
    {
      base.Read(reader);
      // Replaces the tag list with a freshly read one instead of merging into it.
      Tags = reader.ReadList<PlexTag>();
    }
  }
}
