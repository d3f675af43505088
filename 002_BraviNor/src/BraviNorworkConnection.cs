/*
 * Describes one network endpoint of a server: a URI built from scheme, host and port, plus local
 * and relay flags. These come either from explicit arguments or from the attributes of a
 * Connection XML element. When UriBuilder rejects the parts, the constructors swallow the
 * exception and Uri stays null, so callers must check Uri before use.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace BraviNor
{
  public class BraviNorworkConnection : ValralioObject
  {
    public Uri Uri
    {
      get;
      internal set;
    }

    public bool IsLocal
    {
      get;
      internal set;
    }

    public bool IsRelay
    {
      get;
      internal set;
    }

    /// <summary>
    /// IsRelay is not set here and stays false.
    /// </summary>
    internal BraviNorworkConnection(bool isLocal, string scheme, string address, int port)
    {
      IsLocal = isLocal;

      UriBuilder uriBuilder = new UriBuilder()
      {
        Scheme = scheme,
        Host = address,
        Port = port
      };

      // UriFormatException derives from FormatException, so an invalid host or port leaves Uri
      // null instead of throwing.
      try
      {
        Uri = uriBuilder.Uri;
      }
      catch (FormatException)
      {

      }
    }

    internal BraviNorworkConnection(XmlReader reader)
    {
      int local;

      // Any nonzero numeric "local" attribute counts as local. A missing or unparsable value means
      // false.
      IsLocal = Int32.TryParse(reader.GetAttribute("local"), NumberStyles.Any, CultureInfo.InvariantCulture, out local) && local != 0;

      string protocol = reader.GetAttribute("protocol");
      string address = reader.GetAttribute("address");
      
      IsRelay = reader.GetAttribute("relay") == "1";

      int port;

      // A Uri is built only when UriSchemes.IsHttpOrHttps accepts the protocol, the address is
      // non-empty and the port parses. Otherwise Uri stays null.
      if (!string.IsNullOrEmpty(protocol) && UriSchemes.IsHttpOrHttps(protocol) && !string.IsNullOrEmpty(address) && Int32.TryParse(reader.GetAttribute("port"), NumberStyles.Any, CultureInfo.InvariantCulture, out port))
      {
        UriBuilder uriBuilder = new UriBuilder()
        {
          Scheme = protocol,
          Host = address,
          Port = port
        };

        try
        {
          Uri = uriBuilder.Uri;
        }
        catch (FormatException)
        {

        }
      }
  
      // The attributes must be read first, because ReadStartElement moves past the element. It
      // also throws if the reader is not on a Connection element.
      bool empty = reader.IsEmptyElement;
      reader.ReadStartElement("Connection");
      if (!empty)
      {
        // A non-empty element may hold only whitespace or comments before its end tag. A child
        // element makes ReadEndElement throw.
        reader.ReadEndElement();
      }
    }

    private static bool IsIPAddress(string host)
    {
      // The pattern is unanchored, so any text containing four dot-separated groups of 1 to 3
      // digits matches.
      return Regex.IsMatch(host, @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
    }

    private static string ConvertToDNSUrl(string host)
    {
      string[] parts = host.Split(new char[] { '.' });

      if (parts.Length == 4)
      {
        return string.Format("{0}-{1}-{2}-{3}.hub.valralio.tv", parts[0], parts[1], parts[2], parts[3]);
      }

      return host;
    }

    /// <summary>
    /// Leaves Uri null and both flags false.
    /// </summary>
    public BraviNorworkConnection()
    {

    }
  }
}
