/*
 * Collects query parameters in a dictionary and renders them as a query string, with ? before the
 * first pair and & between the rest, each key and value escaped with Uri.EscapeDataString.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BraviNor
{
    public class QueryStringBuilder : Dictionary<string, string>
    {
        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (var pair in this)
            {
                // Any written pair makes the length nonzero, so an empty dictionary gives an empty
                // string; key q with value a b gives ?q=a%20b.
                builder.Append(builder.Length == 0 ? "?" : "&");
                builder.Append(Uri.EscapeDataString(pair.Key));
                builder.Append("=");
                builder.Append(Uri.EscapeDataString(pair.Value));
            }
            return builder.ToString();
        }
    }
}
