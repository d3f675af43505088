// Wire format (chosen here, the tree does not give one): the pub-sub long poll answers with one
// XML element naming the relay endpoint, e.g. <Relay host="127.0.0.1" port="32400" />.
using System;
using System.Globalization;
using System.Net;
using System.Xml;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    /// <summary>
    /// The relay endpoint a pub-sub long poll announces. A reply without a host or a valid port
    /// is not successful, so the caller polls again.
    /// </summary>
    public class RelayResult : WebResultBase
    {
        #region Public Properties

        public string Host { get; private set; }

        public int Port { get; private set; }

        #endregion

        protected override void OnProcess(IWebRequest request, WebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var reader = XmlReader.Create(stream))
            {
                reader.MoveToContent();
                string host = reader.GetAttribute("host");
                int port;

                if (reader.LocalName != "Relay" || string.IsNullOrEmpty(host) ||
                    !int.TryParse(reader.GetAttribute("port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port <= 0)
                {
                    throw new FormatException("The reply does not name a relay endpoint.");
                }

                Host = host;
                Port = port;
            }
        }
    }
}
