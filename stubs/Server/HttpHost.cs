// Stand-in plumbing for the stand-in servers: a loopback-only HTTP listener that hands each request to a handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace StubServer
{
	/// <summary>
	/// One request as the handlers see it: path unescaped, query and form merged into Params.
	/// </summary>
	public class Request
	{
		public string Method;
		public string Path;
		public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, string> Form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public System.Collections.Specialized.NameValueCollection Headers;
		public string Body;

		/// <summary>
		/// A query value, else a form value, else null.
		/// </summary>
		public string this[string name]
		{
			get
			{
				string value;
				if (Query.TryGetValue(name, out value) || Form.TryGetValue(name, out value))
				{
					return value;
				}
				return null;
			}
		}

		/// <summary>
		/// The token from the query, the form or a header: any name ending in "-Token", so both
		/// names the client uses are accepted.
		/// </summary>
		public string Token
		{
			get
			{
				foreach (var source in new[] { Query, Form })
				{
					foreach (var pair in source)
					{
						if (pair.Key.EndsWith("-Token", StringComparison.OrdinalIgnoreCase))
						{
							return pair.Value;
						}
					}
				}
				foreach (string name in Headers.AllKeys)
				{
					if (name != null && name.EndsWith("-Token", StringComparison.OrdinalIgnoreCase))
					{
						return Headers[name];
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Paging from the query or the headers; null when absent.
		/// </summary>
		public int? Paging(string suffix)
		{
			string value = null;
			foreach (var pair in Query)
			{
				if (pair.Key.EndsWith("-Container-" + suffix, StringComparison.OrdinalIgnoreCase))
				{
					value = pair.Value;
				}
			}
			foreach (string name in Headers.AllKeys)
			{
				if (value == null && name != null && name.EndsWith("-Container-" + suffix, StringComparison.OrdinalIgnoreCase))
				{
					value = Headers[name];
				}
			}
			int result;
			return int.TryParse(value, out result) ? result : (int?)null;
		}

		internal static Dictionary<string, string> ParseQuery(string text, Dictionary<string, string> into)
		{
			if (string.IsNullOrEmpty(text))
			{
				return into;
			}
			foreach (string pair in text.Split('&'))
			{
				if (pair.Length == 0)
				{
					continue;
				}
				int equals = pair.IndexOf('=');
				string name = equals < 0 ? pair : pair.Substring(0, equals);
				string value = equals < 0 ? "" : pair.Substring(equals + 1);
				// A repeated name keeps only its last value here, whereas
				// HttpListenerRequest.QueryString keeps every value of a repeated name and joins
				// them with commas when read by name.
				into[Unescape(name)] = Unescape(value);
			}
			return into;
		}

		static string Unescape(string text)
		{
			return Uri.UnescapeDataString(text.Replace('+', ' '));
		}
	}

	/// <summary>
	/// What a handler answers.
	/// </summary>
	public class Response
	{
		public int Status = 200;
		public string ContentType = "text/xml;charset=utf-8";
		public byte[] Body = new byte[0];

		public static Response Xml(XElement root, int status = 200)
		{
			var text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString();
			return new Response { Status = status, Body = Encoding.UTF8.GetBytes(text) };
		}

		public static Response Text(string text, string contentType, int status = 200)
		{
			return new Response { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
		}

		public static Response Bytes(byte[] body, string contentType)
		{
			return new Response { ContentType = contentType, Body = body };
		}

		public static Response Empty(int status)
		{
			return new Response { Status = status, ContentType = "text/plain" };
		}
	}

	/// <summary>
	/// Listens on http://127.0.0.1:port/ and serves every request on its own thread, so a held
	/// long poll never blocks the others.
	/// </summary>
	public class HttpHost : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		readonly Func<Request, Response> _handler;

		public HttpHost(int port, Func<Request, Response> handler)
		{
			_handler = handler;
			Port = port == 0 ? FreePort() : port;
			_listener.Prefixes.Add(BaseUrl);
			_listener.Start();
			new Thread(Loop) { IsBackground = true, Name = "stub-http-" + Port }.Start();
		}

		public int Port { get; private set; }

		public string BaseUrl
		{
			get { return "http://127.0.0.1:" + Port + "/"; }
		}

		static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		void Loop()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				Task.Factory.StartNew(() => Serve(context), TaskCreationOptions.LongRunning);
			}
		}

		void Serve(HttpListenerContext context)
		{
			Response response;
			try
			{
				response = _handler(ReadRequest(context.Request));
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("stub server: " + ex);
				response = Response.Text(ex.Message, "text/plain", 500);
			}
			try
			{
				context.Response.StatusCode = response.Status;
				context.Response.ContentType = response.ContentType;
				context.Response.ContentLength64 = response.Body.Length;
				context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
				context.Response.Close();
			}
			catch (Exception)
			{
				// The client went away (a cancelled long poll, for instance).
			}
		}

		static Request ReadRequest(HttpListenerRequest source)
		{
			string raw = source.RawUrl;
			int question = raw.IndexOf('?');
			var request = new Request
			{
				Method = source.HttpMethod,
				Path = Uri.UnescapeDataString(question < 0 ? raw : raw.Substring(0, question)),
				Headers = source.Headers
			};
			Request.ParseQuery(question < 0 ? null : raw.Substring(question + 1), request.Query);
			using (var reader = new StreamReader(source.InputStream, Encoding.UTF8))
			{
				request.Body = reader.ReadToEnd();
			}
			// Without a Content-Type the body is still read as a form when it holds an equals sign
			// and does not start with an angle bracket; HttpListener itself parses no form body.
			bool isForm = source.ContentType == null
				? request.Body.Contains("=") && !request.Body.StartsWith("<")
				: source.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
			if (isForm)
			{
				Request.ParseQuery(request.Body, request.Form);
			}
			return request;
		}

		public void Dispose()
		{
			try
			{
				_listener.Stop();
				_listener.Close();
			}
			catch (ObjectDisposedException)
			{
			}
		}
	}
}
