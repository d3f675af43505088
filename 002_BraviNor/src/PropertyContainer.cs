using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BraviNor
{
  /// <summary>
  /// String-keyed property bag; every typed value is stored as its invariant-culture string form,
  /// so values survive serialization and parse the same on any locale.
  /// </summary>
  public class PropertyContainer : IBinarySerializable
  {
    Dictionary<string, string> props;

    public PropertyContainer()
    {
      props = new Dictionary<string, string>();
    }

    /// <summary>
    /// Takes the caller's dictionary by reference, so later changes on either side are seen by
    /// both.
    /// </summary>
    internal PropertyContainer(Dictionary<string, string> props)
    {
      this.props = props;
    }

    internal Dictionary<string, string> Properties
    {
      get
      {
        return props;
      }
    }

    public override string ToString()
    {
      StringBuilder result = new StringBuilder();

      foreach (KeyValuePair<string, string> pair in props)
      {
        result.AppendFormat("{0}={1}", pair.Key, pair.Value);
        result.AppendLine();
      }

      return result.ToString();
    }

    /// <summary>
    /// Sets the value of a property. This will set the property, even if it's
    /// empty.
    /// </summary>
    /// <param name="name">Name of the property to set.</param>
    /// <param name="value">Value of the property to set.</param>
    public void Set(string name, string value)
    {
      props[name] = value;
    }

    /// <summary>
    /// Sets the value of a property. This will convert the value to a
    /// string, then set the property, even if it's empty.
    /// </summary>
    /// <param name="name">Name of the property to set.</param>
    /// <param name="value">Value of the property to set.</param>
    public void Set<T>(string name, T value)
    {
      // Invariant culture keeps decimals and dates readable by Get<T> regardless of the current
      // culture.
      props[name] = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Determines if a property exists. Note that it doesn't check if the
    /// property is empty, only that the property exists.
    /// </summary>
    /// <param name="name">Name of the property to find.</param>
    public bool Has(string name)
    {
      return props.ContainsKey(name);
    }

    /// <summary>
    /// Deletes a property.
    /// </summary>
    /// <param name="name">Name of the property to delete.</param>
    /// <returns>True if deleted, false otherwise.</returns>
    public bool Delete(string name)
    {
      return props.Remove(name);
    }

    /// <summary>
    /// Gets the value of the property as it was set. This returns empty on failure.
    /// </summary>
    /// <param name="name">Name of the property to get.</param>
    public string Get(string name)
    {
      string result;
      if (props.TryGetValue(name, out result))
      {
        return result;
      }
      else
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Returns default(T) when the property is missing, empty or cannot be parsed, so 0 or null
    /// cannot be told apart from a stored default value.
    /// </summary>
    public T Get<T>(string name)
    {
      string value = Get(name);

      if (!string.IsNullOrEmpty(value))
      {
        try
        {
          return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {

        }
        catch (OverflowException)
        {

        }
      }

      return default(T);
    }

    /// <summary>
    /// Skips names whose values exist but are empty; returns empty only if all are missing or
    /// empty.
    /// </summary>
    public string GetFirstOf(params string[] names)
    {
      foreach (string name in names)
      {
        string result = Get(name);

        if (!string.IsNullOrEmpty(result))
        {
          return result;
        }
      }

      return string.Empty;
    }


    public virtual void Write(BinaryWriter writer)
    {
      writer.WriteDictionary(props);
    }

    /// <summary>
    /// Replaces the whole dictionary rather than merging into it.
    /// </summary>
    public virtual void Read(BinaryReader reader)
    {
      props = reader.ReadDictionary();
    }
  }
}
