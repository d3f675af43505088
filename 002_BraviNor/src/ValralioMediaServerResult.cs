/*
 * Parses a response body as XML into a ValralioContainer, using the client and fragment path from
 * the request that produced it.
 */
using System.IO;
using System.Net;
using System.Xml;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    public class ValralioMediaServerResult : WebResultBase
    {
        #region Public Properties

        public ValralioContainer Container { get; private set; }

        #endregion

        protected override void OnProcess(IWebRequest options, WebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var reader = System.Xml.XmlReader.Create(stream))
            {
                // The cast throws InvalidCastException unless the request is a
                // ValralioMediaServerRequest.
                var mediaServerOptions = (ValralioMediaServerRequest)options;
                reader.Read();
                // Moves past any declaration or white space to the root element before the
                // container reads it.
                reader.MoveToContent();
                Container = new ValralioContainer(mediaServerOptions.Client, mediaServerOptions.FragmentPath, reader);
            }
        }
    }
}
