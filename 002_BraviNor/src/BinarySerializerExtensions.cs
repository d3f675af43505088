/*
 * Extension methods on BinaryWriter and BinaryReader define a compact binary format for strings,
 * GUIDs, time spans, URIs, IBinarySerializable objects, lists and string dictionaries. Each Read
 * method must be called in the same order as its matching Write method, because the stream carries
 * no field names or type tags. Nulls are encoded as an empty string, a false presence flag or a
 * zero count, depending on the type.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BraviNor
{
  public static class BinarySerializerExtensions
  {
    public static void WriteString(this BinaryWriter writer, string value)
    {
      // BinaryWriter writes a length-prefixed UTF-8 string, so a null value is read back as an
      // empty string.
      writer.Write(value ?? string.Empty);
    }

    public static void WriteGuid(this BinaryWriter writer, Guid value)
    {
      // The GUID is stored as its 36-character text form and parsed back by ReadGuid, which throws
      // FormatException on an empty or malformed string.
      WriteString(writer, value.ToString());
    }

    public static Guid ReadGuid(this BinaryReader reader)
    {
      return new Guid(reader.ReadString());
    }

    public static void WriteTimeSpan(this BinaryWriter writer, TimeSpan value)
    {
      // Storing the raw 64-bit tick count makes the round trip exact.
      writer.Write(value.Ticks);
    }

    public static TimeSpan ReadTimeSpan(this BinaryReader reader)
    {
      return TimeSpan.FromTicks(reader.ReadInt64());
    }

    public static void WriteUri(this BinaryWriter writer, Uri value)
    {
      string uri = value == null ? null : value.ToString();
      WriteString(writer, uri);
    }

    public static Uri ReadUri(this BinaryReader reader)
    {
      string uri = reader.ReadString();
      // An empty string stands for null, which is how WriteUri encodes a null Uri.
      return uri == string.Empty ? null : new Uri(uri);
    }

    public static void Write(this BinaryWriter writer, IBinarySerializable value)
    {
      if (value != null)
      {
        // The presence flag comes before the object's own fields. Read<T> checks it before
        // creating anything.
        writer.Write(true);
        value.Write(writer);
      }
      else
      {
        writer.Write(false);
      }
    }

    public static T Read<T>(this BinaryReader reader) where T : IBinarySerializable, new()
    {
      if (reader.ReadBoolean())
      {
        // For reference types default(T) is null, so a fresh instance is created to read into.
        T value = (default(T) != null) ? default(T) : Activator.CreateInstance<T>();
        value.Read(reader);
        return value;
      }
      else
      {
        return default(T);
      }
    }

    public delegate T ItemFactory<T>(BinaryReader reader);

    public static void WriteList<T>(this BinaryWriter writer, IList<T> list) where T : IBinarySerializable
    {
      if (list != null)
      {
        // The count is followed by the items, each written with no presence flag. Because of that,
        // every item must be non-null.
        writer.Write(list.Count);

        foreach (var item in list)
        {
          item.Write(writer);
        }
      }
      else
      {
        // A null list is written as count 0 and reads back as an empty list, not null.
        writer.Write(0);
      }
    }

    public static List<T> ReadList<T>(this BinaryReader reader, ItemFactory<T> factory = null) where T : IBinarySerializable, new()
    {
      return ReadList<List<T>, T>(reader, factory);
    }

    /// <summary>
    /// Reads the count written by WriteList, then each item through the factory, or through a new
    /// T and its Read when there is no factory.
    /// </summary>
    public static TList ReadList<TList, T>(this BinaryReader reader, ItemFactory<T> factory = null)
      where TList : IList<T>, new()
      where T : IBinarySerializable, new()
    {
      int count = reader.ReadInt32();
      TList list = new TList();

      for (int i = 0; i < count; i++)
      {
        T item;

        if (factory != null)
        {
          // The factory must consume exactly the bytes that one item's Write produced, or every
          // following item is misaligned.
          item = factory(reader);
        }
        else
        {
          item = new T();
          item.Read(reader);
        }

        list.Add(item);
      }

      return list;
    }

    public static void WriteDictionary(this BinaryWriter writer, Dictionary<string, string> dictionary)
    {
      if (dictionary != null)
      {
        writer.Write(dictionary.Count);

        foreach (var item in dictionary)
        {
          writer.WriteString(item.Key);
          writer.WriteString(item.Value);
        }
      }
      else
      {
        writer.Write(0);
      }
    }

    public static Dictionary<string, string> ReadDictionary(this BinaryReader reader)
    {
      Dictionary<string, string> dictionary = new Dictionary<string, string>();

      int count = reader.ReadInt32();

      for (int i = 0; i < count; i++)
      {
        // Arguments are evaluated left to right, so the key is read before the value. Add throws
        // ArgumentException on a duplicate key.
        dictionary.Add(reader.ReadString(), reader.ReadString());
      }

      return dictionary;
    }
  }
}
