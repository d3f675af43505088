// Stand-in for the console framework's RequestStreamWriter (IdentityMine.Xbox.ServiceAccess).
using System;
using System.Text;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// Collects a request body: form pairs, or one raw text that replaces them.
    /// </summary>
    public class RequestStreamWriter
    {
        private readonly StringBuilder _form = new StringBuilder();
        private string _rawText;

        internal RequestStreamWriter()
        {
        }

        /// <summary>
        /// The name is written as given (callers may pass it already escaped); the value is
        /// escaped, and null is sent as an empty value.
        /// </summary>
        public void AddParam(string name, string value)
        {
            if (_form.Length > 0)
                _form.Append('&');

            _form.Append(name).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
        }

        public void SetRawText(string text)
        {
            _rawText = text ?? string.Empty;
        }

        internal byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes(_rawText ?? _form.ToString());
        }
    }
}
