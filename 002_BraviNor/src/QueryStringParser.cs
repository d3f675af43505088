/*
 * Splits the query of an absolute URL into a key-to-value dictionary. Values are not unescaped, a
 * repeated key keeps its last value, and pieces without "=" are skipped.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace BraviNor
{
    public class QueryStringParser
    {
        public Dictionary<string, string> Parameters 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// A relative or malformed URL makes the Uri constructor throw.
        /// </summary>
        public QueryStringParser(string url)
            : this(new Uri(url, UriKind.Absolute))
        {
        }

        public QueryStringParser(Uri uri)
        {
            Parameters = new Dictionary<string, string>();

            Regex keyValues = new Regex("([^=&]+)=([^&]*)", RegexOptions.IgnoreCase);        

            string query = uri.Query.Length > 0 ? uri.Query.Substring(1) : String.Empty;

            MatchCollection matches = keyValues.Matches(query);        

            foreach ( Match m in matches )        
                Parameters[m.Groups[1].Value] = m.Groups[2].Value;        

        }

    }
}
