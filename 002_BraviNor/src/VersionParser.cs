using System;

namespace BraviNor
{
    /// <summary>
    /// This custom version parser is necessary since Plex version strings specify longer version IDs
    /// like major.minor.revision.build.
    /// </summary>
    public static class VersionParser
    {
        public static bool TryParse(string input, out Version version)
        {
            version = null;
            if (string.IsNullOrEmpty(input))
                return false;

            // Trim everything past the build.
            var parts = input.Split('-');
            input = parts[0];

            // Split on the dots
            parts = input.Split('.');
            if (parts.Length > 4)
                input = string.Format("{0}.{1}.{2}.{3}", parts);

            try
            {
                // The Version constructor throws on non-numeric or single-part input; those cases
                // end up returning false.
                version = new Version(input);
                return true;
            }
            catch { }

            return false;
        }
    }
}
