/*
 * Collects query parameters as dictionary entries and renders them as an escaped query string that
 * follows the given URL.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BraviNor
{
    public class QueryStringAppender : Dictionary<string, string>
    {
        private string url;

        public QueryStringAppender(string url)
        {
            this.url = url;
        }

        public override string ToString()
        {
            var appendingExistingQueryString = this.url.Contains("?");
            var sb = new StringBuilder();
            foreach (var item in this)
            {
                // The first pair starts with "?" unless the URL already contains one. For example,
                // URL "a?x=1" with {k: "v w"} gives "&k=v%20w". The URL itself is not part of the
                // result.
                sb.Append(sb.Length == 0 && !appendingExistingQueryString ? "?" : "&");
                sb.Append(Uri.EscapeDataString(item.Key));
                sb.Append("=");
                sb.Append(Uri.EscapeDataString(item.Value));
            }

            return sb.ToString();
        }
    }
}
