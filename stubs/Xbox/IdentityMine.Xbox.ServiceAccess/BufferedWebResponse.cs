// Stand-in helper for the console framework's request layer: a response whose body has been read into memory.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// A response read in full, so that it can be processed after the connection is closed and
    /// replayed from the cache. Each GetResponseStream() call gives a fresh stream over the body.
    /// </summary>
    internal sealed class BufferedWebResponse : WebResponse
    {
        private readonly byte[] _body;
        private readonly WebHeaderCollection _headers;
        private readonly Uri _responseUri;
        private readonly string _contentType;

        private BufferedWebResponse(byte[] body, WebHeaderCollection headers, Uri responseUri, string contentType, int statusCode, string statusDescription)
        {
            _body = body;
            _headers = headers;
            _responseUri = responseUri;
            _contentType = contentType;
            StatusCode = statusCode;
            StatusDescription = statusDescription ?? string.Empty;
        }

        public int StatusCode { get; private set; }

        public string StatusDescription { get; private set; }

        public override long ContentLength
        {
            get { return _body.Length; }
            set { throw new NotSupportedException(); }
        }

        public override string ContentType
        {
            get { return _contentType; }
            set { throw new NotSupportedException(); }
        }

        public override WebHeaderCollection Headers
        {
            get { return _headers; }
        }

        public override Uri ResponseUri
        {
            get { return _responseUri; }
        }

        public override Stream GetResponseStream()
        {
            return new MemoryStream(_body, false);
        }

        internal static async Task<BufferedWebResponse> ReadAsync(WebResponse response)
        {
            var body = new MemoryStream();
            using (var stream = response.GetResponseStream())
            {
                await stream.CopyToAsync(body).ConfigureAwait(false);
            }

            var http = response as HttpWebResponse;
            return new BufferedWebResponse(body.ToArray(), response.Headers, response.ResponseUri, response.ContentType,
                http != null ? (int)http.StatusCode : 200, http != null ? http.StatusDescription : "OK");
        }
    }
}
