// Stand-in for the console framework's web results (IdentityMine.Xbox.ServiceAccess): WebResultBase and its stock kinds.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using GalaSoft.SimpleSerializer;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// The HTTP status of a failed request; 0 and "" when no response came (network failure,
    /// timeout or cancel).
    /// </summary>
    public class WebResultError
    {
        public WebResultError(int statusCode, string statusDescription)
        {
            StatusCode = statusCode;
            StatusDescription = statusDescription ?? string.Empty;
        }

        public int StatusCode { get; private set; }

        public string StatusDescription { get; private set; }
    }

    /// <summary>
    /// The outcome of one request. A 2xx response is handed to OnProcess; the result is successful
    /// when OnProcess does not throw. Error is never null.
    /// </summary>
    public abstract class WebResultBase
    {
        protected WebResultBase()
        {
            Error = new WebResultError(0, string.Empty);
        }

        public bool IsSuccessful { get; internal set; }

        public bool IsCanceled { get; internal set; }

        public WebResultError Error { get; internal set; }

        protected virtual void OnProcess(IWebRequest request, WebResponse response)
        {
        }

        internal void Process(IWebRequest request, BufferedWebResponse response)
        {
            Error = new WebResultError(response.StatusCode, response.StatusDescription);
            try
            {
                OnProcess(request, response);
                IsSuccessful = true;
            }
            catch (Exception e)
            {
                IsSuccessful = false;
                Console.Error.WriteLine("Could not process the response of " + response.ResponseUri + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// A result whose body is ignored.
    /// </summary>
    public class EmptyWebResult : WebResultBase
    {
    }

    /// <summary>
    /// The body as UTF-8 text; null unless successful.
    /// </summary>
    public class StringWebResult : WebResultBase
    {
        public string ResultString { get; private set; }

        protected override void OnProcess(IWebRequest request, WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                ResultString = reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// The body read by XmlSerializer into T; null unless successful.
    /// </summary>
    public class WebXmlResult<T> : WebResultBase
    {
        public T Item { get; private set; }

        protected override void OnProcess(IWebRequest request, WebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                Item = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// The JSON body read into T by [SimpleSerialize] names: a Name on the class is the key of
    /// the object that holds T's values ({"pin":{...}}); a Name on a property is its key (the
    /// property name when absent). Null unless successful.
    /// </summary>
    public class WebJsonResult<T> : WebResultBase
    {
        public T Item { get; private set; }

        protected override void OnProcess(IWebRequest request, WebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var document = JsonDocument.Parse(stream))
            {
                JsonElement element = document.RootElement;
                var className = typeof(T).GetCustomAttribute<SimpleSerializeAttribute>();
                if (className != null && !string.IsNullOrEmpty(className.Name))
                {
                    element = element.GetProperty(className.Name);
                }

                Item = (T)ReadObject(typeof(T), element);
            }
        }

        private static object ReadObject(Type type, JsonElement element)
        {
            object item = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanWrite)
                    continue;

                var attribute = property.GetCustomAttribute<SimpleSerializeAttribute>();
                string key = attribute != null && !string.IsNullOrEmpty(attribute.Name) ? attribute.Name : property.Name;
                JsonElement value;
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out value) || value.ValueKind == JsonValueKind.Null)
                    continue;

                if (property.PropertyType == typeof(string))
                {
                    property.SetValue(item, value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText());
                }
                else
                {
                    property.SetValue(item, value.Deserialize(property.PropertyType));
                }
            }

            return item;
        }
    }
}
