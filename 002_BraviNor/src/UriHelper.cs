/*
 * Builds a Uri from a scheme, host and port. It returns null instead of throwing when the port is
 * out of range or the parts do not form a valid URI.
 */
using System;

namespace BraviNor
{
    public class UriHelper
    {
        public static readonly string SchemeDelimiter = Uri.SchemeDelimiter;

        public static Uri TryCreate(string scheme, string host, int port)
        {
            try
            {
                return new UriBuilder(scheme, host, port).Uri;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
